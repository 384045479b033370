-- Schema of a Kanzlei database (SQLite): only the tables and columns the provider reads or writes.
-- sqlite3 kanzlei.db < Ralmevo.sql
create table ANREDE (ANREDE varchar primary key, BANREDE varchar);
