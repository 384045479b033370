-- Schema of a Kanzlei database (SQLite): only the tables and columns the provider reads or writes.
-- sqlite3 kanzlei.db < Ralmevo.sql
create table ANREDE (ANREDE varchar primary key, BANREDE varchar);
-- settings of the database: ('Version', 1) its version, e.g. 3.1; ('Historie', 1) the folder of the Akten's files;
-- ('Termindauer', 1) an appointment's length in minutes
create table SYSTEMVAR (BEREICH varchar, NR integer, WERT varchar, primary key (BEREICH, NR));
-- staff; they log in with BENUTZER and PASSWORT; DIKTATORDNER: the folder of their dictations
create table MITARBEITER (MANR integer primary key, KUERZEL varchar, NAME varchar, BENUTZER varchar, PASSWORT varchar,
  DIKTATORDNER varchar);
-- dictations of staff MANR to the Akte AKTE, and the history of their STATUS
create table DIKTATE (NR integer primary key, MANR integer, AKTE integer, VON varchar, PFAD varchar, ANZAHL integer, TYP varchar,
  STATUS varchar);
create table DIKTATHISTORIE (DIKTAT integer, MANR integer, BENUTZER varchar, DATUM datetime, STATUS varchar);
-- parties (clients, opponents, lawyers ...) by the columns of ParamBet2 and of CreateMandant's values;
-- BENUTZER and PASSWORT are their online login
create table BET (BETNR integer primary key, ART varchar, ANREDE varchar, TITEL varchar, VORNAME varchar, NAME varchar,
  NAME2 varchar, ZUSATZ varchar, STRASSE varchar, PLZ varchar, ORT varchar, LAND varchar, RECHTSFORM varchar, GEBDAT datetime,
  TELEFON varchar, TELGESCH varchar, TELEFAX varchar, FAXPRIVAT varchar, MOBIL varchar, EMAIL varchar, INTERNET varchar,
  ANSPRECHP varchar, FREMDSCHNR varchar, ABTEILUNG varchar, POSTFACH varchar, PLZPOSTFACH varchar, VORLAGENID varchar,
  TABBUCHKREIS varchar, NOTIZ varchar, STRHNRZUSATZORG varchar, PLZORTZUSATZORG varchar, STRHNRZUSATZLAND varchar,
  PLZORTZUSATZLAND varchar, ZUSATZFELD1ORG varchar, ZUSATZFELD2ORG varchar, ZUSATZFELD1LAND varchar, ZUSATZFELD2LAND varchar,
  ANSCHRIFT varchar, BANREDE varchar, BETREFF varchar, BETREFF2 varchar, BETREFF3 varchar, KUNDENNR varchar,
  BENUTZER varchar, PASSWORT varchar);
-- NR: the Aktenzaehler; ABGELEGT set once the Akte is filed
create table AKTEN (NR integer primary key, AZ varchar, RUBRUM varchar, WEGEN varchar, REFERAT varchar, ANGELEGT datetime,
  SB varchar, NOTIZEN varchar, VSTAB varchar, WERT decimal, ABLAGE integer, ABGELEGT datetime, STATUS integer,
  MANDANTENREF varchar, GEGNERREF varchar, GEGENSV varchar, DIKTATKUERZEL varchar, ANLKUERZEL varchar, BEARBUSER varchar,
  HANKUERZ varchar, HANVOLL varchar, BETEILIGT varchar, BEREICH varchar, BEREICH2 varchar, VERKUENDUNG datetime,
  TYPKZAHLUNG varchar, TYPKFORDERUNG varchar, VERFAHREN varchar, DETAILERG varchar, VOLLMACHTWG varchar, RECHTSGEBIET decimal);
-- the parties of an Akte by ROLLE (Mandant, Gegner, GesVertreter of the party VERTRITT ...)
create table AKTEBET (AKTE integer, BETNR integer, ROLLE varchar, STELLUNG varchar, BETREFF varchar, BETREFF2 varchar,
  BETREFF3 varchar, VERTRITT integer, BEREICH varchar, VOLLMACHT varchar, ANTEIL decimal, NOTIZ varchar);
-- rights of staff (MANR) and of clients (BETNR)
create table RECHTE (MANR integer, BETNR integer, RECHT varchar);
-- ONLINE = 1: a client sees the entry
create table HISTORY (HNR integer primary key, AKTE integer, BETNR integer, DATUM datetime, BENUTZER varchar, ART varchar,
  TEXT varchar, DATEI varchar, QUELLE varchar, POSTEINGANG integer, POSTEINGANGSB integer, ONLINE integer, GELESEN datetime,
  MODIFIED datetime);
-- appointments of the Akte NR, by the columns of ParamTermin (spans in ticks; the end: DATUMBIS with its time, UHRZEITBIS
-- that time; ANWALT: the staff's KUERZEL, empty for all);
-- ERLEDIGT, DAUERTERMIN ... 0 or 1
create table TERMINE (FRNR integer primary key, NR integer, DATUM datetime, UHRZEITBIS integer, DATUMBIS datetime, TEXT varchar,
  NOTIZ varchar, ORT varchar, RAUM varchar, ERINNERUNG integer, ERINNERUNGSDAUER integer, VORBEREITUNGSDAUER integer,
  FAHRZEIT integer, PLZ varchar, STRASSE varchar, ERINNERUNGSDATUM datetime, DAUERTERMIN integer, ABWESENHEIT integer, SB varchar,
  ANWALT varchar, VORTERMIN integer, ERNEUTERINNERN integer, ZULETZTGEAENDERTAM datetime, ZULETZTGEAENDERTVON varchar,
  OPTIONALATTENDEES varchar, TURNUS integer, TURNUSART integer, ERLEDIGT integer, ERLEDIGTAM datetime, GELOESCHT integer,
  ORTFAHRZEIT varchar, FAHRTANZEIGEN integer, PRIVAT integer, URLAUBSART integer, URLAUBSTAGE decimal);
-- to-dos of the Akte NR, by the columns of ParamFrist (SB: the staff's KUERZEL, empty for the pool; ERLEDIGT 'J' when done)
create table FRISTEN (FRNR integer primary key, NR integer, DATUMBEGINN datetime, ART varchar, TEXT varchar, ERLEDIGT varchar,
  STATUS varchar, KUERZEL varchar, SB varchar, VORFRIST datetime, NOTFRIST varchar, ADRESSAT integer, MASTER integer,
  ERLEDIGT_DATUM datetime, PRIVAT varchar, ARTNR integer, KZ integer, PRIORITAET varchar, DATUM datetime, DAUER integer,
  NOTIZEN varchar, HNR integer, GESPRAECHSPARTNER varchar, RUFNUMMER varchar, ZULETZTGEAENDERTAM datetime, ERINNERUNGSDATUM datetime);
create table FORDERUNGEN (NR integer primary key, AKTE integer, TEXT varchar, RECHNUNGSNR varchar, BETRAG decimal,
  DATUM datetime, ART integer, ZINS decimal, ZINSBEGINN datetime);
create table BUCHUNGEN (NR integer primary key, AKTE integer, BUCHUNGSDATUM datetime, TEXT varchar, BETRAG decimal,
  UMSATZSTEUERBETRAG decimal, UMSATZSTEUERSATZ decimal, BGB367 integer, FKNR integer, EINGANGSDATUM datetime, SKONTO varchar);
