/*
 * Database code of the provider's own calls: login, case search, history, parties, claims,
 * bookings, appointments and the folder of an Akte's files (schema: sql/Ralmevo.sql).
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using AdvoNetCommon;
using AdvoNetCommon.Enums;
using AdvoNetCommon.RalmevoDB;
using Velvitra.Ext.Data;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public static class RalmevoDBHelper
    {
        #region Zugriff
        /// <summary>
        /// Opens its own connection per call and returns the first column of the first row. No
        /// commit is issued, so it is meant for reads.
        /// </summary>
        internal static object Scalar(string strCs, string strSql, params object[] args)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return env.InitCmd(strSql, args).ExecScalar();
        }

        /// <summary>
        /// Fills the typed table the caller passes in and returns that same table, letting callers
        /// write new XDataTable() inline.
        /// </summary>
        internal static T Fill<T>(string strCs, T t, string strSql, params object[] args) where T : DataTable
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return env.InitCmd(strSql, args).Fill(t);
        }

        /// <summary>
        /// Führt die Anweisung aus und bestätigt sie; gibt die Anzahl der Zeilen zurück.
        /// </summary>
        internal static int Exec(string strCs, string strSql, params object[] args)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                // The commit follows the statement in the same environment, so the change is
                // confirmed before the row count is returned.
                int n = env.InitCmd(strSql, args).ExecNonQuery();
                env.Commit();
                return n;
            }
        }

        /// <summary>
        /// Fügt eine Zeile ein und gibt ihren Schlüssel zurück.
        /// </summary>
        internal static int Insert(SqlBaseEnv env, string strSql, params object[] args)
        {
            // This overload leaves committing to the caller, so several inserts on one env can be
            // committed together, as AddAkte and AddGesVertreter do.
            env.InitCmd(strSql, args).ExecNonQuery();
            // LastId is read on the same env right after the insert, so it refers to this
            // statement's row.
            return env.LastId();
        }

        internal static int Insert(string strCs, string strSql, params object[] args)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                int n = Insert(env, strSql, args);
                env.Commit();
                return n;
            }
        }

        internal static int InsertBet(SqlBaseEnv env, string strAnrede, string strTitel, string strVorname, string strName, string strZusatz,
            string strStrasse, string strPLZ, string strOrt, string strLand)
        {
            // Inserts only the name and address columns. Callers set further BET columns with a
            // separate update using the returned BETNR.
            return Insert(env, "insert into BET (ANREDE, TITEL, VORNAME, NAME, ZUSATZ, STRASSE, PLZ, ORT, LAND) values (:1, :2, :3, :4, :5, :6, :7, :8, :9)",
                strAnrede, strTitel, strVorname, strName, strZusatz, strStrasse, strPLZ, strOrt, strLand);
        }
        #endregion

        public static string GetSystemVar(SqlBaseEnv env, string strBereich, int nNr)
        {
            // Returns null when no row exists or the value is not a string.
            return env.InitCmd("select WERT from SYSTEMVAR where BEREICH=:1 and NR=:2", strBereich, nNr).ExecScalar() as string;
        }

        public static decimal GetDbVersion(string strCs)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                string s = GetSystemVar(env, "Version", 1);
                // The invariant culture makes "3.1" parse with a dot whatever the server's locale.
                // A missing or empty value counts as version 0.
                return string.IsNullOrEmpty(s) ? 0 : decimal.Parse(s, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Prüft die Anmeldung: Mitarbeiter geben ihre MANR, Beteiligte ihre BETNR, die Kanzlei selbst 0; -1 bei falschem Namen oder Kennwort.
        /// </summary>
        public static int GetBetNr(string strCs, LoginDataProv loginData, string strKanzlei, string strKanzleiPass)
        {
            string strSql;
            switch (loginData.LoginType)
            {
                case LoginDataProv.eLoginType.OnlineAkte:
                case LoginDataProv.eLoginType.OnlineAkteVollzug:
                    // These two login types are checked against the Kanzlei's own name and
                    // password without touching the database. A match returns 0, anything else
                    // returns -1.
                    return (loginData.User == strKanzlei && loginData.Password == strKanzleiPass) ? 0 : -1;
                case LoginDataProv.eLoginType.Mitarbeiter:
                    strSql = "select MANR from MITARBEITER where BENUTZER=:1 and PASSWORT=:2";
                    break;
                case LoginDataProv.eLoginType.GerichtsvollzieherBetNr:
                    // The user name is matched against BETNR cast to text. For example, user
                    // "1234" with the right password returns BetNr 1234.
                    strSql = "select BETNR from BET where cast(BETNR as varchar)=:1 and PASSWORT=:2";
                    break;
                default:
                    // Every other login type matches by BENUTZER and PASSWORT in BET.
                    strSql = "select BETNR from BET where BENUTZER=:1 and PASSWORT=:2";
                    break;
            }
            object o = Scalar(strCs, strSql, loginData.User, loginData.Password);
            // When no row matches, the scalar is null and -1 results. Otherwise the number is
            // converted to int.
            return o == null ? -1 : Convert.ToInt32(o);
        }

        /// <summary>
        /// Shared by search and count so both apply the same filter. :1 and :2 each appear twice
        /// and are bound once. The BetNr -10 disables the participation filter; any other BetNr
        /// keeps only Akten linked to it in AKTEBET.
        /// </summary>
        private const string _strAktenWhere = " from AKTEN where (AZ like :1 or RUBRUM like :1) and (:2 = -10 or NR in (select AKTE from AKTEBET where BETNR=:2))";

        private static string SearchPattern(string strSearch)
        {
            // Wraps the term in % and turns * into %. For example, "Mül*er" becomes "%Mül%er%".
            // Null or empty becomes "%%".
            return "%" + (strSearch ?? string.Empty).Replace('*', '%') + "%";
        }

        /// <summary>
        /// Akten, deren Az oder Rubrum den Suchbegriff enthält; eine BetNr außer -10 sieht nur ihre Akten.
        /// </summary>
        public static AKTENDataTable SearchAkten(string strCs, int nBetNr, string strSearch, int nStartRow, int nMaxRows)
        {
            // Rows come out in NR order; :3 is the offset and :4 the limit. An nMaxRows of 0 or
            // less is sent as -1 for the limit.
            return Fill(strCs, new AKTENDataTable(), "select NR, AZ, RUBRUM, WEGEN, REFERAT, ANGELEGT, SB" + _strAktenWhere + " order by NR limit :4 offset :3",
                SearchPattern(strSearch), nBetNr, nStartRow, nMaxRows > 0 ? nMaxRows : -1);
        }

        public static int SearchAktenCount(string strCs, int nBetNr, string strSearch)
        {
            // Uses the same WHERE clause without paging, so it gives the total that SearchAkten
            // pages through.
            return Convert.ToInt32(Scalar(strCs, "select count(*)" + _strAktenWhere, SearchPattern(strSearch), nBetNr));
        }

        /// <summary>
        /// Eine BetNr von -10 sieht alle Einträge, sonst nur die online sichtbaren.
        /// </summary>
        public static HISTORYDataTable FillHistory(string strCs, int nAkte, int nBetNr)
        {
            // Sorting by DATUM and then HNR keeps entries with the same date in insertion order.
            return Fill(strCs, new HISTORYDataTable(), "select HNR, AKTE, DATUM, BENUTZER, ART, TEXT, DATEI from HISTORY where AKTE=:1 and (:2 = -10 or ONLINE = 1) order by DATUM, HNR",
                nAkte, nBetNr);
        }

        /// <summary>
        /// {0} takes extra AKTEBET columns before FROM. The empty string gives the base column
        /// list.
        /// </summary>
        private const string _strBeteiligte = "select B.BETNR, AB.ROLLE, ANREDE, TITEL, VORNAME, NAME, STRASSE, PLZ, ORT, TELEFON, EMAIL{0} from AKTEBET AB join BET B on B.BETNR = AB.BETNR where AB.AKTE=:1 order by AB.ROWID";

        public static BETEILIGTEDataTable FillBeteiligte(string strCs, int nAkte)
        {
            return Fill(strCs, new BETEILIGTEDataTable(), string.Format(_strBeteiligte, string.Empty), nAkte);
        }

        /// <summary>
        /// Ab Datenbankversion 3.1 mit Stellung und Betreff.
        /// </summary>
        public static BETEILIGTEDataTable FillBeteiligte3_1(string strCs, int nAkte)
        {
            // Same query with STELLUNG and BETREFF added. It needs a schema that has these
            // columns.
            return Fill(strCs, new BETEILIGTEDataTable(), string.Format(_strBeteiligte, ", AB.STELLUNG, AB.BETREFF"), nAkte);
        }

        /// <summary>
        /// Summe der Forderungen, der Zahlungen und was offen ist.
        /// </summary>
        public static FAUFSTATUSDataTable FillFaufStatus(string strCs, int nAkte)
        {
            // The inner select yields one row with both sums. Coalesce turns a missing sum into 0.
            // For example, claims of 1000 and payments of 250 give OFFEN 750, and an Akte with
            // neither gives 0, 0, 0.
            return Fill(strCs, new FAUFSTATUSDataTable(), "select F as FORDERUNGEN, Z as ZAHLUNGEN, F - Z as OFFEN from (select "
                + "(select coalesce(sum(BETRAG), 0) from FORDERUNGEN where AKTE=:1) as F, (select coalesce(sum(BETRAG), 0) from BUCHUNGEN where AKTE=:1) as Z)", nAkte);
        }

        /// <summary>
        /// Forderungen und (negativ) Zahlungen nach Datum.
        /// </summary>
        public static FAUFDataTable FillFauf(string strCs, int nAkte)
        {
            // Payments are negated so one BETRAG column can be summed into the open amount. "order
            // by 1" sorts the union by its first column, the date.
            return Fill(strCs, new FAUFDataTable(), "select DATUM, TEXT, BETRAG from FORDERUNGEN where AKTE=:1 "
                + "union all select BUCHUNGSDATUM, TEXT, -BETRAG from BUCHUNGEN where AKTE=:1 order by 1", nAkte);
        }

        public static FORDERUNGENDataTable FillForderungen(string strCs, int nAkte)
        {
            return Fill(strCs, new FORDERUNGENDataTable(), "select NR, TEXT, RECHNUNGSNR, BETRAG, DATUM, ART, ZINS, ZINSBEGINN from FORDERUNGEN where AKTE=:1 order by NR", nAkte);
        }

        public static BUCHUNGENDataTable FillBuchungen(string strCs, int nAkte)
        {
            return Fill(strCs, new BUCHUNGENDataTable(), "select NR, BUCHUNGSDATUM, TEXT, BETRAG, UMSATZSTEUERBETRAG from BUCHUNGEN where AKTE=:1 order by NR", nAkte);
        }

        public static int AddHistoryEntry(string strCs, int nAkte, int nBetNr, DateTime dt, string strUser, string strArt, string strText, string strFile,
            string strQuelle, bool bPosteingangForAll, bool bPosteingangForSb, bool bVisibleOnline)
        {
            // The three flags are stored as 1 or 0. The new HISTORY key is returned.
            return Insert(strCs, "insert into HISTORY (AKTE, BETNR, DATUM, BENUTZER, ART, TEXT, DATEI, QUELLE, POSTEINGANG, POSTEINGANGSB, ONLINE) values (:1, :2, :3, :4, :5, :6, :7, :8, :9, :10, :11)",
                nAkte, nBetNr, dt, strUser, strArt, strText, strFile, strQuelle, bPosteingangForAll ? 1 : 0, bPosteingangForSb ? 1 : 0, bVisibleOnline ? 1 : 0);
        }

        /// <summary>
        /// Ordner der Dateien aller Akten (Systemvariable Historie).
        /// </summary>
        public static string GetHistoryBaseDir(string strCs)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return GetSystemVar(env, "Historie", 1);
        }

        /// <summary>
        /// Ordner der Dateien einer Akte (Systemvariable Historie, Aktennummer, Unterordner, Benutzer);
        /// null, wenn es ihn nicht gibt oder die BetNr (außer -1) nicht an der Akte beteiligt ist.
        /// </summary>
        public static string GetHistoryDir(string strCs, int nAkte, string strSubDir, string strUser, int nBetNr)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                string strBase = GetSystemVar(env, "Historie", 1);
                // A missing base folder or a nonexistent Akte both give null before any path is
                // built.
                if (string.IsNullOrEmpty(strBase) || env.InitCmd("select NR from AKTEN where NR=:1", nAkte).ExecScalar() == null)
                    return null;
                // A BetNr of -1 skips the participation check (the other methods use -10 for
                // this). Any other BetNr must have an AKTEBET row for this Akte.
                if (nBetNr != -1 && env.InitCmd("select BETNR from AKTEBET where AKTE=:1 and BETNR=:2", nAkte, nBetNr).ExecScalar() == null)
                    return null;
                // Path.Combine ignores empty segments. For example, base B, Akte 42 and no
                // subfolder or user give B\42, while subfolder "Post" and user "mk" give
                // B\42\Post\mk.
                return Path.Combine(strBase, nAkte.ToString(), strSubDir ?? string.Empty, strUser ?? string.Empty);
            }
        }

        /// <summary>
        /// Termine im Zeitraum, zu einer Akte, wenn nAkte > 0; Beteiligte sehen nur die Termine ihrer Akten.
        /// </summary>
        public static TERMINEDataTable GetTermine(string strCs, int nBetNr, LoginDataProv loginData, DateTime dtStart, DateTime dtEnd, int nAkte)
        {
            // Staff and the Kanzlei logins see every appointment. Any other login is limited to
            // Akten it is linked to.
            bool bAlle = loginData.LoginType == LoginDataProv.eLoginType.Mitarbeiter || loginData.LoginType == LoginDataProv.eLoginType.OnlineAkte
                || loginData.LoginType == LoginDataProv.eLoginType.OnlineAkteVollzug;
            // An nAkte of 0 or less skips the Akte filter. -10 for :4 lifts the participation
            // filter, as in _strAktenWhere.
            return Fill(strCs, new TERMINEDataTable(), "select FRNR, NR as AKTE, DATUM, DATUMBIS, TEXT, ORT, ANWALT from TERMINE where DATUM >= :1 and DATUM <= :2 "
                + "and (:3 <= 0 or NR=:3) and (:4 = -10 or NR in (select AKTE from AKTEBET where BETNR=:4)) order by DATUM",
                dtStart, dtEnd, nAkte, bAlle ? -10 : nBetNr);
        }

        public static void DeleteTermin(string strCs, int nBetNr, LoginDataProv loginData, int nTermin)
        {
            Exec(strCs, "delete from TERMINE where FRNR=:1", nTermin);
        }

        /// <summary>
        /// Legt den Termin der Zeile an und gibt seine FRNR zurück.
        /// </summary>
        public static int AddTermin(string strCs, int nBetNr, LoginDataProv loginData, TERMINERow row)
        {
            // UHRZEITBIS stores the end time of day in ticks. For example, an end at 14:30 gives
            // 14.5 × 36,000,000,000 = 522,000,000,000.
            return Insert(strCs, "insert into TERMINE (NR, DATUM, DATUMBIS, TEXT, ORT, ANWALT, ZULETZTGEAENDERTAM, ZULETZTGEAENDERTVON, UHRZEITBIS) values (:1, :2, :3, :4, :5, :6, :7, :8, :9)",
                row.AKTE, row.DATUM, row.DATUMBIS, row.TEXT, row.ORT, row.ANWALT, DateTime.Now, loginData.User, row.DATUMBIS.TimeOfDay.Ticks);
        }

        public static void ModifyTermin(string strCs, int nBetNr, LoginDataProv loginData, TERMINERow row)
        {
            // Placeholder :9 is bound to FRNR and :10 to the ticks, matching the argument order
            // rather than their position in the SQL.
            Exec(strCs, "update TERMINE set NR=:1, DATUM=:2, DATUMBIS=:3, TEXT=:4, ORT=:5, ANWALT=:6, ZULETZTGEAENDERTAM=:7, ZULETZTGEAENDERTVON=:8, UHRZEITBIS=:10 where FRNR=:9",
                row.AKTE, row.DATUM, row.DATUMBIS, row.TEXT, row.ORT, row.ANWALT, DateTime.Now, loginData.User, row.FRNR, row.DATUMBIS.TimeOfDay.Ticks);
        }

        public static TERMINEDataTable FillTermin(string strCs, int nBetNr, LoginDataProv loginData, int nFrNr)
        {
            // Returns an empty table when no appointment has this FRNR.
            return Fill(strCs, new TERMINEDataTable(), "select FRNR, NR as AKTE, DATUM, DATUMBIS, TEXT, ORT, ANWALT from TERMINE where FRNR=:1", nFrNr);
        }

        /// <summary>
        /// Legt den Gegner und die Akte an; die BetNr wird Mandant der Akte.
        /// </summary>
        public static int AddAkte(string strCs, int nBetNr, string strWegen, string strReferat, string strSachbearbeiter, string strNotizen, string strVSTAB,
            string strAnrede, string strTitel, string strVorname, string strName, string strZusatz, string strStrasse, string strPLZ, string strOrt, string strLand, string strRechtsform,
            DateTime dtGebDat, string strTelefon, string strTelefax, string strEMail, string strBAnrede, string strKundenNr, out int nGegnerNr)
        {
            // All steps share one env and one commit at the end. The opponent must exist first
            // because its BETNR is linked to the new Akte.
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                nGegnerNr = InsertBet(env, strAnrede, strTitel, strVorname, strName, strZusatz, strStrasse, strPLZ, strOrt, strLand);
                env.InitCmd("update BET set RECHTSFORM=:1, GEBDAT=:2, TELEFON=:3, TELEFAX=:4, EMAIL=:5, BANREDE=:6, KUNDENNR=:7 where BETNR=:8",
                    strRechtsform, dtGebDat == DateTime.MinValue ? (object)null : dtGebDat, strTelefon, strTelefax, strEMail, strBAnrede, strKundenNr, nGegnerNr).ExecNonQuery();
                // The client's name is read to build the rubrum. For example, "Meier GmbH" and
                // opponent "Schulz" give "Meier GmbH ./. Schulz".
                string strMandant = env.InitCmd("select NAME from BET where BETNR=:1", nBetNr).ExecScalar() as string;
                int nAkte = Insert(env, "insert into AKTEN (RUBRUM, WEGEN, REFERAT, ANGELEGT, SB, NOTIZEN, VSTAB) values (:1, :2, :3, :4, :5, :6, :7)",
                    strMandant + " ./. " + strName, strWegen, strReferat, DateTime.Now, strSachbearbeiter, strNotizen, strVSTAB);
                // The file number needs the new NR, so it is set after the insert. It is the NR, a
                // slash and the two-digit current year, e.g. "42/" followed by that year.
                env.InitCmd("update AKTEN set AZ=:1 where NR=:2", string.Format("{0}/{1:yy}", nAkte, DateTime.Now), nAkte).ExecNonQuery();
                // One statement adds both links: the caller's BetNr as Mandant and the new BET as
                // Gegner.
                env.InitCmd("insert into AKTEBET (AKTE, BETNR, ROLLE) values (:1, :2, 'Mandant'), (:1, :3, 'Gegner')", nAkte, nBetNr, nGegnerNr).ExecNonQuery();
                env.Commit();
                return nAkte;
            }
        }

        /// <summary>
        /// Legt den gesetzlichen Vertreter des Gegners an und gibt seine BetNr zurück.
        /// </summary>
        public static int AddGesVertreter(string strCs, int nAkte, int nGegnerNr, string strAnrede, string strTitel, string strVorname, string strName, string strZusatz,
            string strStrasse, string strPLZ, string strOrt, string strLand, string strStellung, string strBetreff)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                int nBetNr = InsertBet(env, strAnrede, strTitel, strVorname, strName, strZusatz, strStrasse, strPLZ, strOrt, strLand);
                // VERTRITT ties the representative to the opponent it acts for. STELLUNG and
                // BETREFF are the columns FillBeteiligte3_1 reads.
                env.InitCmd("insert into AKTEBET (AKTE, BETNR, ROLLE, STELLUNG, BETREFF, VERTRITT) values (:1, :2, 'GesVertreter', :3, :4, :5)",
                    nAkte, nBetNr, strStellung, strBetreff, nGegnerNr).ExecNonQuery();
                env.Commit();
                return nBetNr;
            }
        }

        public static int AddForderung(string strCs, int nAkte, string strFText, string strRechnungsNr, decimal nFBetrag, DateTime dtFDate,
            artForderung fArt, decimal nFZins, DateTime dtZinsBeginn)
        {
            // The claim type is stored as its integer value, and the new FORDERUNGEN key is
            // returned.
            return Insert(strCs, "insert into FORDERUNGEN (AKTE, TEXT, RECHNUNGSNR, BETRAG, DATUM, ART, ZINS, ZINSBEGINN) values (:1, :2, :3, :4, :5, :6, :7, :8)",
                nAkte, strFText, strRechnungsNr, nFBetrag, dtFDate, (int)fArt, nFZins, dtZinsBeginn);
        }
    }
}
