-- Schema of a Kanzlei database (SQLite): only the tables and columns the provider reads or writes.
-- sqlite3 kanzlei.db < Ralmevo.sql
create table ANREDE (ANREDE varchar primary key, BANREDE varchar);
-- settings of the database: ('Version', 1) its version, e.g. 3.1; ('Historie', 1) the folder of the Akten's files
create table SYSTEMVAR (BEREICH varchar, NR integer, WERT varchar, primary key (BEREICH, NR));
-- staff; they log in with BENUTZER and PASSWORT
create table MITARBEITER (MANR integer primary key, KUERZEL varchar, NAME varchar, BENUTZER varchar, PASSWORT varchar);
-- parties (clients, opponents, lawyers ...); BENUTZER and PASSWORT are their online login
create table BET (BETNR integer primary key, ANREDE varchar, TITEL varchar, VORNAME varchar, NAME varchar, ZUSATZ varchar,
  STRASSE varchar, PLZ varchar, ORT varchar, LAND varchar, RECHTSFORM varchar, GEBDAT datetime, TELEFON varchar,
  TELEFAX varchar, EMAIL varchar, BANREDE varchar, KUNDENNR varchar, BENUTZER varchar, PASSWORT varchar);
create table AKTEN (NR integer primary key, AZ varchar, RUBRUM varchar, WEGEN varchar, REFERAT varchar, ANGELEGT datetime,
  SB varchar, NOTIZEN varchar, VSTAB varchar);
-- the parties of an Akte by ROLLE (Mandant, Gegner, GesVertreter of the party VERTRITT ...)
create table AKTEBET (AKTE integer, BETNR integer, ROLLE varchar, STELLUNG varchar, BETREFF varchar, VERTRITT integer);
-- ONLINE = 1: a client sees the entry
create table HISTORY (HNR integer primary key, AKTE integer, BETNR integer, DATUM datetime, BENUTZER varchar, ART varchar,
  TEXT varchar, DATEI varchar, QUELLE varchar, POSTEINGANG integer, POSTEINGANGSB integer, ONLINE integer);
create table TERMINE (FRNR integer primary key, AKTE integer, DATUM datetime, DATUMBIS datetime, TEXT varchar, ORT varchar,
  ANWALT varchar);
create table FORDERUNGEN (NR integer primary key, AKTE integer, TEXT varchar, RECHNUNGSNR varchar, BETRAG decimal,
  DATUM datetime, ART integer, ZINS decimal, ZINSBEGINN datetime);
create table BUCHUNGEN (NR integer primary key, AKTE integer, BUCHUNGSDATUM datetime, TEXT varchar, BETRAG decimal,
  UMSATZSTEUERBETRAG decimal);
