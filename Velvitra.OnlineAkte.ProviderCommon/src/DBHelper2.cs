/*
 * Database code of the functions the portal calls through CallFunction: records as Param*
 * objects, appointments, to-dos, parties, Akten, history, dictations, bookings and plugin SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AdvoNetCommon;
using Velvitra.Ext.Data;
using Velvitra.OnlineAkte.ClientServer;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    /// <summary>
    /// Most public methods open their own SqlBaseEnv from a connection string or from the login,
    /// while InviteUser works on the caller's env and leaves the commit to the caller. Writes are
    /// committed through the Save overload that takes a connection string or through an explicit
    /// env.Commit.
    /// </summary>
    public static class DBHelper2
    {
        /// <summary>
        /// GetAkten uses the numeric values 0, 1 and 2 directly in its status filter, so reordering
        /// the members changes which Akten are returned.
        /// </summary>
        public enum eAktenStatus
        {
            Alle,
            Laufend,
            Abgelegt
        }

        public static void GetAktenDaten(string strCs, int nAkte, out string strRubrum, out string strAz)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            using (IDataReader r = env.InitCmd("select RUBRUM, AZ from AKTEN where NR=:1", nAkte).ExecReader())
            {
                // With no matching row both outputs are null; a DBNull column also gives null
                // through the as-cast.
                bool b = r.Read();
                strRubrum = b ? r["RUBRUM"] as string : null;
                strAz = b ? r["AZ"] as string : null;
            }
        }

        #region Einladung und E-Mail
        /// <summary>
        /// Eine Verbindung zur Datenbank dieses Namens aus der Konfiguration.
        /// </summary>
        public static ISqlBaseEnvHolder Env(string strDb)
        {
            // Searches every configured Kanzlei for a database with this name and takes the first
            // non-null hit, so if two Kanzleien have the same name, the order of Kanzleien.Values
            // decides which one is used.
            DatabaseElement db = ProviderConfiguration.Instance.Kanzleien.Values.Select(k => k.Databases[strDb]).FirstOrDefault(d => d != null);
            if (db == null)
                throw new AdvoNetException("unbekannte Datenbank " + strDb);
            // The new connection belongs to the caller, and nothing here disposes it.
            return new SqlBaseEnv(db.ConnectionString);
        }

        /// <summary>
        /// Legt für den Beteiligten einen neuen, noch nicht aktivierten Online-Benutzer an (ohne Commit):
        /// ein zufälliger Benutzername, mit dem er sein Kennwort setzt.
        /// </summary>
        public static void InviteUser(SqlBaseEnv env, int nBetNr, out string strMandantMail, out string strMandantName, out string strBenutzerName, out string strBetName)
        {
            // FirstOrDefault gives null when the BETNR does not exist, and the check below reports
            // that the same way as a missing address.
            ParamBet bet = Read<ParamBet>(env.InitCmd("select * from BET where BETNR=:1", nBetNr)).FirstOrDefault();
            if (bet == null || string.IsNullOrEmpty(bet.Email))
                throw new AdvoNetException(string.Format("Der Beteiligte {0} hat keine E-Mail-Adresse.", nBetNr));
            strMandantMail = bet.Email;
            strMandantName = bet.Name;
            // A null Vorname becomes empty and Trim drops the leading space, so a Name of 'Muster'
            // alone gives 'Muster'.
            strBetName = ((bet.Vorname ?? string.Empty) + " " + bet.Name).Trim();
            // GUID format N is 32 hex digits without hyphens; the first 12 of them after 'm' give
            // a 13-character name.
            strBenutzerName = "m" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // Clearing PASSWORT marks the user as invited but not yet activated, which is the
            // state ActivateUser requires; inviting again replaces the name and clears any
            // password already set.
            env.InitCmd("update BET set BENUTZER=:1, PASSWORT=null where BETNR=:2", strBenutzerName, nBetNr).ExecNonQuery();
        }

        /// <summary>
        /// Setzt das Kennwort des eingeladenen Benutzers; false, wenn es ihn nicht gibt oder er schon aktiviert ist.
        /// </summary>
        public static bool ActivateUser(string strCs, int nBetNr, string strBenutzer, string strPasswort)
        {
            // The PASSWORT is null condition lets activation succeed only once: a second call, a
            // wrong BetNr or a wrong user name updates no row and returns false.
            return RalmevoDBHelper.Exec(strCs, "update BET set PASSWORT=:1 where BETNR=:2 and BENUTZER=:3 and PASSWORT is null",
                strPasswort, nBetNr, strBenutzer) > 0;
        }

        /// <summary>
        /// Die online sichtbaren Einträge nach dtVon bis dtBis mit den Mandanten ihrer Akten, die eine E-Mail-Adresse haben.
        /// </summary>
        public static DataTable GetMailEntries(string strCs, DateTime dtVon, DateTime dtBis)
        {
            // dtVon is exclusive and dtBis inclusive, so windows that reuse the last dtBis as the
            // next dtVon neither skip nor repeat an entry. An entry appears once for each Mandant
            // of its Akte that has an e-mail address, and the ordering groups the rows by
            // recipient.
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return env.InitCmd("select H.HNR, H.AKTE, A.AZ, A.RUBRUM, B.BETNR, B.EMAIL, B.NAME, B.BANREDE from HISTORY H join AKTEN A on A.NR = H.AKTE "
                    + "join AKTEBET AB on AB.AKTE = H.AKTE and AB.ROLLE = 'Mandant' join BET B on B.BETNR = AB.BETNR "
                    + "where H.ONLINE = 1 and H.DATUM > :1 and H.DATUM <= :2 and coalesce(B.EMAIL, '') <> '' order by B.BETNR, H.AKTE, H.HNR",
                    dtVon, dtBis).Fill(new DataTable("Mails"));
        }
        #endregion

        #region Param*-Objekte
        /// <summary>
        /// IgnoreCase lets upper-case column names match mixed-case property names; only public
        /// instance properties are found.
        /// </summary>
        private static PropertyInfo Prop(Type t, string strColumn)
        {
            return t.GetProperty(strColumn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// Je Zeile ein T, dessen Eigenschaften aus den gleichnamigen Spalten gefüllt werden; Zeitspannen stehen als Ticks in der Datenbank.
        /// </summary>
        internal static List<T> Read<T>(SqlBaseEnv env) where T : new()
        {
            List<T> l = new List<T>();
            using (IDataReader r = env.ExecReader())
            {
                while (r.Read())
                {
                    T o = new T();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        // The property is looked up by reflection for every column of every row.
                        PropertyInfo pi = Prop(typeof(T), r.GetName(i));
                        // Unknown columns, read-only properties and DBNull cells are skipped, so
                        // those properties keep the value a new T starts with.
                        if (pi == null || !pi.CanWrite || r.IsDBNull(i))
                            continue;
                        // Nullable properties are converted to their underlying type, so an int?
                        // property receives an int.
                        Type t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                        object v = r.GetValue(i);
                        // TimeSpan columns hold ticks, so 9000000000 becomes 15 minutes. Enums are
                        // built from an Int32, and all other types come from ChangeType with the
                        // invariant culture; a value that cannot be converted throws and ends the
                        // whole read.
                        pi.SetValue(o, t == typeof(TimeSpan) ? new TimeSpan(Convert.ToInt64(v))
                            : t.IsEnum ? Enum.ToObject(t, Convert.ToInt32(v)) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture));
                    }
                    l.Add(o);
                }
            }
            return l;
        }

        /// <summary>
        /// The list is complete before the connection is disposed, so the returned objects do not
        /// depend on it.
        /// </summary>
        internal static List<T> Read<T>(string strCs, string strSql, params object[] args) where T : new()
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return Read<T>(env.InitCmd(strSql, args));
        }

        /// <summary>
        /// Schreibt die Eigenschaften von o in die gleichnamigen Spalten der Tabelle: mit nKey in die Zeile mit diesem
        /// Primärschlüssel, sonst in eine neue Zeile, deren Schlüssel zurückgegeben wird.
        /// </summary>
        internal static int Save(SqlBaseEnv env, string strTable, object o, int? nKey = null)
        {
            List<string> lCols = new List<string>();
            string strKey = null;
            using (IDataReader r = env.InitCmd("pragma table_info(" + strTable + ")").ExecReader())
                while (r.Read())
                {
                    // Only the column at key position 1 becomes strKey; any further columns of a
                    // composite key are treated and written as ordinary columns.
                    if (Convert.ToInt32(r["pk"]) == 1)
                        strKey = (string)r["name"];
                    else
                        lCols.Add((string)r["name"]);
                }
            List<string> lNames = new List<string>();
            List<object> lValues = new List<object>();
            foreach (string strCol in lCols)
            {
                // Columns without a matching property are left out of the statement, so an update
                // keeps their stored value and an insert leaves them to the database default. The
                // key column is never taken from o.
                PropertyInfo pi = Prop(o.GetType(), strCol);
                if (pi == null)
                    continue;
                // A null property value is written as null, which is why the Modify methods fill
                // hidden or unsent fields from the stored row before saving.
                object v = pi.GetValue(o);
                lNames.Add(strCol);
                // TimeSpan values are stored as ticks, matching what Read converts back.
                lValues.Add(v is TimeSpan ? ((TimeSpan)v).Ticks : v);
            }
            if (nKey.HasValue)
            {
                lValues.Add(nKey.Value);
                // The columns take parameters :1 to :n and the key is appended last: with three
                // columns and key NR, the statement ends 'C=:3 where NR=:4'.
                env.InitCmd("update " + strTable + " set " + string.Join(", ", lNames.Select((n, i) => n + "=:" + (i + 1)))
                    + " where " + strKey + "=:" + lValues.Count, lValues.ToArray()).ExecNonQuery();
                // nKey is returned even when no row had that key.
                return nKey.Value;
            }
            // Runs on the caller's env without committing; the overload below, which takes a
            // connection string, commits.
            return RalmevoDBHelper.Insert(env, "insert into " + strTable + " (" + string.Join(", ", lNames) + ") values ("
                + string.Join(", ", lNames.Select((n, i) => ":" + (i + 1))) + ")", lValues.ToArray());
        }

        internal static int Save(string strCs, string strTable, object o, int? nKey = null)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                int n = Save(env, strTable, o, nKey);
                // If Save throws, Commit is never reached.
                env.Commit();
                return n;
            }
        }
        #endregion

        private static string Cs(LoginData loginData)
        {
            // Used by the methods that take a LoginData instead of a connection string.
            return ProviderConfiguration.Instance.Kanzleien[loginData.Kanzlei].Databases[loginData.Database].ConnectionString;
        }

        #region Termine und Aufgaben
        /// <summary>
        /// Termine des Benutzers (und die für alle) im Zeitraum mit den abgeleiteten Einträgen, in UTC.
        /// </summary>
        public static List<ParamTermin> GetTermine2(string strCs, string strUser, DateTime dtVon, DateTime dtBis, ILogger logger, bool bShowDone)
        {
            // A user without a MITARBEITER row gives a null Kuerzel. Then ANWALT in ('', null)
            // matches only an empty ANWALT, and AddAdditionalTermine likewise keeps only
            // appointments without an Anwalt.
            string strKuerzel = GetKuerzel(strCs, strUser);
            // The database holds local times, so both bounds are converted first. Note the
            // parameter order: :1 is dtBis and :2 is dtVon. An appointment is included if it
            // starts by dtBis and ends on or after the day of dtVon, using DATUMBIS or DATUM when
            // DATUMBIS is null; date() drops the time of dtVon.
            List<ParamTermin> l = Read<ParamTermin>(strCs, "select * from TERMINE where DATUM <= :1 and coalesce(DATUMBIS, DATUM) >= date(:2) "
                + "and coalesce(ANWALT, '') in ('', :3) and coalesce(GELOESCHT, 0) = 0 and (:4 = 1 or coalesce(ERLEDIGT, 0) = 0) order by DATUM",
                dtBis.ToLocalTime(), dtVon.ToLocalTime(), strKuerzel, bShowDone ? 1 : 0);
            // With bToUtc set to true, each row is converted to UTC there, and the derived entries
            // with negative FrNr come back in the list after their appointment.
            return TermineTodosHelper.AddAdditionalTermine(l, strKuerzel, true).ToList();
        }

        public static ParamTermin FillTermin2(string strCs, int nFrNr)
        {
            ParamTermin pt = Read<ParamTermin>(strCs, "select * from TERMINE where FRNR=:1", nFrNr).FirstOrDefault();
            // Only the stored appointment is converted; unlike GetTermine2, no derived entries are
            // added.
            if (pt != null)
                TermineTodosHelper.ToUtc(ref pt);
            return pt;
        }

        public static int AddTermin2(string strCs, int nBetNr, LoginDataProv loginData, ParamTermin pt)
        {
            // The client sends UTC; ToLocalTime turns it back into the local time the database
            // uses and leaves DatumBis at midnight with the time in UhrzeitBis.
            TermineTodosHelper.ToLocalTime(ref pt);
            // Joins the end into one value for the DATUMBIS column: an end day at 00:00 plus an
            // UhrzeitBis of 14:30 stores 14:30 on that day.
            pt.DatumBis = pt.DatumBis.Add(pt.UhrzeitBis);
            // The local server time replaces whatever change time the client sent.
            pt.ZuletztGeaendertAm = DateTime.Now;
            pt.ZuletztGeaendertVon = loginData.User;
            // No key is passed, so Save inserts a new row and returns its key.
            return Save(strCs, "TERMINE", pt);
        }

        /// <summary>
        /// Vorbereitungsdauer und Fahrzeit bleiben, wie sie gespeichert sind (sie kommen nicht durch das XML).
        /// </summary>
        public static void ModifyTermin2(string strCs, int nBetNr, LoginDataProv loginData, ParamTermin pt)
        {
            TermineTodosHelper.ToLocalTime(ref pt);
            pt.DatumBis = pt.DatumBis.Add(pt.UhrzeitBis);
            // The select names only two columns, so Read fills just those. If no row has this
            // FrNr, the loop does not run, the sent values stay and the update below changes
            // nothing.
            foreach (ParamTermin ptAlt in Read<ParamTermin>(strCs, "select VORBEREITUNGSDAUER, FAHRZEIT from TERMINE where FRNR=:1", pt.FrNr))
            {
                pt.VorbereitungsDauer = ptAlt.VorbereitungsDauer;
                pt.Fahrzeit = ptAlt.Fahrzeit;
            }
            pt.ZuletztGeaendertAm = DateTime.Now;
            pt.ZuletztGeaendertVon = loginData.User;
            Save(strCs, "TERMINE", pt, pt.FrNr);
        }

        private static void HideExtra(ParamFrist pf, bool bShowExtra)
        {
            // The three fields are cleared, not removed. ModifyToDo treats null as 'keep the
            // stored value', so a record read without extras can be saved back without losing
            // them.
            if (!bShowExtra)
                pf.Notizen = pf.Gespraechspartner = pf.Rufnummer = null;
        }

        /// <summary>
        /// Aufgaben des Benutzers im Zeitraum, in UTC; mit bShowPool auch die ohne Sachbearbeiter.
        /// </summary>
        public static List<ParamFrist> GetToDos(string strCs, string strUser, DateTime dtVon, DateTime dtBis, bool bShowDone, bool bShowPool, bool bShowExtra)
        {
            // DATUM must lie between the two local bounds, both inclusive. A row belongs to the
            // user when SB equals the Kuerzel, or, with bShowPool, when SB is empty; a null
            // Kuerzel leaves only the pool. ERLEDIGT 'J' marks done rows, which are hidden unless
            // bShowDone is set.
            List<ParamFrist> l = Read<ParamFrist>(strCs, "select * from FRISTEN where DATUM >= :1 and DATUM <= :2 and (SB=:3 or (:4 = 1 and coalesce(SB, '') = '')) "
                + "and (:5 = 1 or coalesce(ERLEDIGT, '') <> 'J') order by DATUM",
                dtVon.ToLocalTime(), dtBis.ToLocalTime(), GetKuerzel(strCs, strUser), bShowPool ? 1 : 0, bShowDone ? 1 : 0);
            for (int i = 0; i < l.Count; i++)
            {
                ParamFrist pf = l[i];
                TermineTodosHelper.ToUtc(ref pf);
                HideExtra(pf, bShowExtra);
            }
            return l;
        }

        public static ParamFrist FillToDo(string strCs, int nFrNr, string strUser, bool bShowExtra)
        {
            // FirstOrDefault gives null for an unknown FrNr, and that null is returned without
            // conversion.
            ParamFrist pf = Read<ParamFrist>(strCs, "select * from FRISTEN where FRNR=:1", nFrNr).FirstOrDefault();
            if (pf != null)
            {
                TermineTodosHelper.ToUtc(ref pf);
                HideExtra(pf, bShowExtra);
            }
            return pf;
        }

        public static int AddToDo(string strCs, int nBetNr, LoginDataProv loginData, ParamFrist pf)
        {
            // Converts the client's UTC values back to local time; the change time is then set
            // from the server clock and overrides the converted one.
            TermineTodosHelper.ToLocalTime(ref pf);
            pf.ZuletztGeaendertAm = DateTime.Now;
            return Save(strCs, "FRISTEN", pf);
        }

        /// <summary>
        /// Notizen, Gesprächspartner und Rufnummer, die als null kommen (verborgen), bleiben, wie sie gespeichert sind.
        /// </summary>
        public static void ModifyToDo(string strCs, int nBetNr, LoginDataProv loginData, ParamFrist pf)
        {
            TermineTodosHelper.ToLocalTime(ref pf);
            // Only null is replaced by the stored value; an empty string from the client
            // overwrites it.
            foreach (ParamFrist pfAlt in Read<ParamFrist>(strCs, "select NOTIZEN, GESPRAECHSPARTNER, RUFNUMMER from FRISTEN where FRNR=:1", pf.FrNr))
            {
                pf.Notizen = pf.Notizen ?? pfAlt.Notizen;
                pf.Gespraechspartner = pf.Gespraechspartner ?? pfAlt.Gespraechspartner;
                pf.Rufnummer = pf.Rufnummer ?? pfAlt.Rufnummer;
            }
            pf.ZuletztGeaendertAm = DateTime.Now;
            Save(strCs, "FRISTEN", pf, pf.FrNr);
        }

        public static void DeleteToDo(LoginData loginData, int nFrNr, string strUser)
        {
            // Deletes by FrNr alone, through the login's connection string.
            RalmevoDBHelper.Exec(Cs(loginData), "delete from FRISTEN where FRNR=:1", nFrNr);
        }

        /// <summary>
        /// Die Benutzernamen aller Mitarbeiter.
        /// </summary>
        public static string[] GetMitarbeiter(string strCs)
        {
            // BENUTZER is aliased to NAME so that Read fills ParamMitarbeiter.Name; Rechte uses
            // the same alias for RECHT.
            return Read<ParamMitarbeiter>(strCs, "select BENUTZER as NAME from MITARBEITER order by BENUTZER").Select(m => m.Name).ToArray();
        }

        /// <summary>
        /// Die Dauer eines Termins in Minuten oder null.
        /// </summary>
        public static int? GetTerminDauer(string strCs)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                int n;
                // A missing or non-numeric system variable makes TryParse fail, which gives null.
                return int.TryParse(RalmevoDBHelper.GetSystemVar(env, "Termindauer", 1), out n) ? n : (int?)null;
            }
        }

        public static string GetKuerzel(string strCs, string strUser)
        {
            // Null when the user has no row or no KUERZEL; GetTermine2 and GetToDos handle that
            // case in their filters.
            return RalmevoDBHelper.Scalar(strCs, "select KUERZEL from MITARBEITER where BENUTZER=:1", strUser) as string;
        }

        public static List<ParamMitarbeiter> GetMaForTermine(string strCs)
        {
            return Read<ParamMitarbeiter>(strCs, "select MANR, KUERZEL, NAME from MITARBEITER order by KUERZEL");
        }
        #endregion

        #region Akten, Beteiligte, Historie
        /// <summary>
        /// Akten, deren Az oder Rubrum zum Suchmuster (* beliebig) passt; Mitarbeiter sehen alle, sonst nur die eigenen.
        /// </summary>
        public static List<ParamAkte> GetAkten(string strCs, int nBetNr, string strWildcard, bool bMitarbeiter, eAktenStatus status)
        {
            // Only '*' is translated to the LIKE wildcard, so '%' and '_' typed by the caller keep
            // their LIKE meaning. '12*' becomes '12%', and a null or empty pattern becomes '%',
            // which matches every non-null Az or Rubrum.
            string strLike = (string.IsNullOrEmpty(strWildcard) ? "*" : strWildcard).Replace('*', '%');
            // NR is aliased to ID for ParamAkte, and :1 serves both LIKE tests. With bMitarbeiter
            // false, only Akten linked to nBetNr in AKTEBET remain. Status 1 keeps rows without
            // ABGELEGT, 2 keeps rows with it, and 0 keeps all.
            return Read<ParamAkte>(strCs, "select NR as ID, AZ, RUBRUM, WEGEN, REFERAT, ANGELEGT, WERT, SB, NOTIZEN, ABLAGE, ABGELEGT from AKTEN "
                + "where (AZ like :1 or RUBRUM like :1) and (:2 = 1 or NR in (select AKTE from AKTEBET where BETNR=:3)) "
                + "and (:4 = 0 or (:4 = 1 and ABGELEGT is null) or (:4 = 2 and ABGELEGT is not null)) order by NR",
                strLike, bMitarbeiter ? 1 : 0, nBetNr, (int)status);
        }

        private static string[] Rechte(string strCs, string strSql, int nNr)
        {
            // An empty result becomes null, so callers must test for null rather than for an empty
            // array.
            string[] ar = Read<ParamMitarbeiter>(strCs, strSql, nNr).Select(m => m.Name).ToArray();
            return ar.Length > 0 ? ar : null;
        }

        /// <summary>
        /// Die Rechte eines Mitarbeiters oder null.
        /// </summary>
        public static string[] GetRechte(string strCs, int nMaNr)
        {
            return Rechte(strCs, "select RECHT as NAME from RECHTE where MANR=:1 order by RECHT", nMaNr);
        }

        public static string[] GetMandantenRechte(string strCs, int nBetNr)
        {
            return Rechte(strCs, "select RECHT as NAME from RECHTE where BETNR=:1 order by RECHT", nBetNr);
        }

        /// <summary>
        /// Selects all columns plus two aliases: TELEFON also appears as TELPRIVAT and TELEFAX as
        /// FAXGESCH, so properties with either name are filled from the same column.
        /// </summary>
        private const string _strBet = "select *, TELEFON as TELPRIVAT, TELEFAX as FAXGESCH from BET where BETNR=:1";

        public static ParamBet GetBet(string strCs, LoginData loginData, int nBetNr)
        {
            return Read<ParamBet>(strCs, _strBet, nBetNr).FirstOrDefault();
        }

        public static ParamBet2 GetBet2(string strCs, LoginData loginData, int nBetNr)
        {
            // Runs the same query as GetBet; which columns are used depends only on the properties
            // ParamBet2 has.
            return Read<ParamBet2>(strCs, _strBet, nBetNr).FirstOrDefault();
        }

        /// <summary>
        /// Legt einen Beteiligten an; Anschrift und Briefanrede werden aus Anrede, Titel und Name gebildet.
        /// </summary>
        public static int AddBeteiligter(LoginData loginData, string strMandant, string strAnrede, string strTelefon, string strTelefonGesch, string strTelefax,
            string strTelefaxPriv, string strAnsprechP, string strMobil, string strEmail, string strHomepage, string strFremdschNr, string strAbteilung,
            string strName2, string strTitel, string strPostfach, string strPlzPostfach, string strVorlagenId, string strTabBuchKreis, string strNotiz,
            string strStrHnrZusatzOrg, string strPlzOrtZusatzOrg, string strStrHnrZusatzLand, string strPlzOrtZusatzLand, string strZusatzfeld1Org,
            string strZusatzfeld2Org, string strZusatzfeld1Land, string strZusatzfeld2Land, string strVorname, string strStrasse, string strPlz, string strOrt,
            DateTime? dtGebDat, short? wArt)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(Cs(loginData)))
            {
                // Save matches the anonymous type's property names to BET columns regardless of
                // case; a property with no matching column is silently ignored, and null values
                // are stored as null.
                int nBetNr = Save(env, "BET", new
                {
                    Name = strMandant, Anrede = strAnrede, Telefon = strTelefon, TelGesch = strTelefonGesch, Telefax = strTelefax, FaxPrivat = strTelefaxPriv,
                    AnsprechP = strAnsprechP, Mobil = strMobil, Email = strEmail, Internet = strHomepage, FremdschNr = strFremdschNr, Abteilung = strAbteilung,
                    Name2 = strName2, Titel = strTitel, Postfach = strPostfach, PlzPostfach = strPlzPostfach, VorlagenId = strVorlagenId,
                    TabBuchKreis = strTabBuchKreis, Notiz = strNotiz, StrHnrZusatzOrg = strStrHnrZusatzOrg, PlzOrtZusatzOrg = strPlzOrtZusatzOrg,
                    StrHnrZusatzLand = strStrHnrZusatzLand, PlzOrtZusatzLand = strPlzOrtZusatzLand, Zusatzfeld1Org = strZusatzfeld1Org,
                    Zusatzfeld2Org = strZusatzfeld2Org, Zusatzfeld1Land = strZusatzfeld1Land, Zusatzfeld2Land = strZusatzfeld2Land,
                    Vorname = strVorname, Strasse = strStrasse, Plz = strPlz, Ort = strOrt, GebDat = dtGebDat, Art = wArt,
                    Anschrift = Utils.MakeAnschrift(strAnrede, strVorname, strMandant, strTitel, strName2, strStrasse, strPlz, strOrt),
                    BAnrede = Utils.MakeBriefAnrede(env, strAnrede, strTitel, strMandant, null)
                });
                env.Commit();
                return nBetNr;
            }
        }

        /// <summary>
        /// Ordnet einen Beteiligten mit seiner Rolle einer Akte zu.
        /// </summary>
        public static void AssignAddressToAkte(LoginData loginData, int nAkte, int nBetNr, int? nVertritt, short wRolle, string strStellung,
            string strBetreff, string strBetreff2, string strBetreff3)
        {
            // Uses the committing overload of Save, so the link row is stored at once on its own
            // connection.
            Save(Cs(loginData), "AKTEBET", new
            {
                Akte = nAkte, BetNr = nBetNr, Vertritt = nVertritt, Rolle = wRolle, Stellung = strStellung,
                Betreff = strBetreff, Betreff2 = strBetreff2, Betreff3 = strBetreff3
            });
        }

        /// <summary>
        /// Legt eine Akte mit dem Gegner (außer -1) an und gibt den Aktenzähler zurück, in nOut die Aktennummer aus dem Az.
        /// </summary>
        public static int AddAkteWithMandantAndGegner(LoginData loginData, int nGegnerBetNr, string strAkte, string strMandantenRef, string strGegnerRef,
            string strGegenSV, string strBemerkung, short? wStatus, string strAblage, string strDiktatKuerzel, string strAnlKuerzel, string strBearbUser,
            string strSachbearbVoll, string strHAnKuerz, string strHAnVoll, string strBeteiligt, string strBereich, string strBereich2, DateTime? dtVerkuendung,
            string strTypKZahlung, string strTypKForderung, string strVerfahren, string strDetailErg, string strVollmachtWg, decimal? dRechtsgebiet, out int nOut)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(Cs(loginData)))
            {
                // The Akte row is inserted first because its counter is needed to build the
                // default Az.
                int nAkte = Save(env, "AKTEN", new
                {
                    Angelegt = DateTime.Now, MandantenRef = strMandantenRef, GegnerRef = strGegnerRef, GegenSV = strGegenSV, Notizen = strBemerkung,
                    Status = wStatus, Ablage = strAblage, DiktatKuerzel = strDiktatKuerzel, AnlKuerzel = strAnlKuerzel, BearbUser = strBearbUser,
                    SB = strSachbearbVoll, HAnKuerz = strHAnKuerz, HAnVoll = strHAnVoll, Beteiligt = strBeteiligt, Bereich = strBereich,
                    Bereich2 = strBereich2, Verkuendung = dtVerkuendung, TypKZahlung = strTypKZahlung, TypKForderung = strTypKForderung,
                    Verfahren = strVerfahren, DetailErg = strDetailErg, VollmachtWg = strVollmachtWg, Rechtsgebiet = dRechtsgebiet
                });
                // Without strAkte, the Az is the counter, a slash and the two-digit current year;
                // for example, counter 57 gives '57/' followed by those two digits.
                string strAz = strAkte ?? string.Format("{0}/{1:yy}", nAkte, DateTime.Now);
                // RUBRUM is copied from the opponent's name. With nGegnerBetNr -1, the subquery
                // finds no row unless a BET row has that number, and RUBRUM becomes null.
                env.InitCmd("update AKTEN set AZ=:1, RUBRUM=(select NAME from BET where BETNR=:2) where NR=:3", strAz, nGegnerBetNr, nAkte).ExecNonQuery();
                if (nGegnerBetNr != -1)
                    env.InitCmd("insert into AKTEBET (AKTE, BETNR, ROLLE, BETREFF) values (:1, :2, 'Gegner', :3)", nAkte, nGegnerBetNr, strGegnerRef).ExecNonQuery();
                // The insert, the Az update and the opponent link are committed together.
                env.Commit();
                // nOut is the text before the first '/': '57/24' gives 57, and an Az without a
                // leading number gives 0 because TryParse fails.
                int.TryParse(strAz.Split('/')[0], out nOut);
                return nAkte;
            }
        }

        /// <summary>
        /// Fügt der Akte den Mandanten hinzu, setzt das Kurzrubrum, wenn es angegeben ist, und gibt die BetNr des Mandanten zurück.
        /// </summary>
        public static int AddAkteMandantGegner(LoginData loginData, int nAkteNr, int nMandantBetNr, string strMandantenRef, string strGegnerRef,
            string strBemerkung, string strBereich, string strVollmacht, short? wMandantrolle, decimal? dAnteil, string strKurzrubrum)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(Cs(loginData)))
            {
                // A given role is stored as the text of its number, such as '3'. Without one, the
                // role is 'Mandant', which is the only role GetMailEntries joins on.
                Save(env, "AKTEBET", new
                {
                    Akte = nAkteNr, BetNr = nMandantBetNr, Rolle = wMandantrolle.HasValue ? wMandantrolle.ToString() : "Mandant", Betreff = strMandantenRef,
                    Notiz = strBemerkung, Bereich = strBereich, Vollmacht = strVollmacht, Anteil = dAnteil
                });
                // coalesce keeps each stored value when the matching argument is null, so only the
                // supplied fields change.
                env.InitCmd("update AKTEN set RUBRUM=coalesce(:1, RUBRUM), MANDANTENREF=coalesce(:2, MANDANTENREF), GEGNERREF=coalesce(:3, GEGNERREF) where NR=:4",
                    strKurzrubrum, strMandantenRef, strGegnerRef, nAkteNr).ExecNonQuery();
                env.Commit();
                return nMandantBetNr;
            }
        }

        public static int AddBuchung(string strCs, ParamBuchung buchung)
        {
            // The existence check and the insert use separate connections.
            if (RalmevoDBHelper.Scalar(strCs, "select NR from AKTEN where NR=:1", buchung.Akte) == null)
                throw new AdvoNetException(string.Format("Die Akte {0} wurde nicht gefunden.", buchung.Akte));
            return Save(strCs, "BUCHUNGEN", buchung);
        }

        /// <summary>
        /// DATUM is aliased to DAT for the Param types; GetHistory and GetUnreadHistory append
        /// their own from and where parts.
        /// </summary>
        private const string _strHistory = "select H.HNR, H.BETNR, H.AKTE, H.DATUM as DAT, H.ART, H.TEXT, H.BENUTZER, H.DATEI, H.GELESEN, H.MODIFIED";

        /// <summary>
        /// Die Historie einer Akte; eine BetNr außer -10 sieht nur die online sichtbaren Einträge ihrer Akten.
        /// </summary>
        public static List<ParamHistory> GetHistory(string strCs, int nAkte, int nBetNr)
        {
            // BetNr -10 sees every entry of the Akte. Any other BetNr sees only ONLINE entries,
            // and only if it is linked to the Akte in AKTEBET.
            return Read<ParamHistory>(strCs, _strHistory + " from HISTORY H where AKTE=:1 and (:2 = -10 or (ONLINE = 1 and AKTE in "
                + "(select AKTE from AKTEBET where BETNR=:2))) order by DATUM, HNR", nAkte, nBetNr);
        }

        /// <summary>
        /// Ungelesene Eingangspost für alle und die für den Sachbearbeiter der Akte (sein Kürzel oder sein Name).
        /// </summary>
        public static List<ParamEingangspost> GetEingangspost(string strCs, int nMaNr)
        {
            // GELESEN null marks an entry as unread. POSTEINGANG entries go to everyone, and
            // POSTEINGANGSB entries only when the Akte's SB equals the employee's Kuerzel or name.
            return Read<ParamEingangspost>(strCs, "select H.HNR, H.AKTE, A.AZ, A.RUBRUM, H.DATUM as DAT, H.ART, H.TEXT, H.DATEI, H.BENUTZER as NAME, H.BETNR "
                + "from HISTORY H join AKTEN A on A.NR = H.AKTE where H.GELESEN is null and (H.POSTEINGANG = 1 or (H.POSTEINGANGSB = 1 "
                + "and exists (select 1 from MITARBEITER M where M.MANR=:1 and A.SB in (M.KUERZEL, M.NAME)))) order by H.DATUM, H.HNR", nMaNr);
        }

        /// <summary>
        /// Ungelesene, online sichtbare Einträge in den Akten des Mandanten.
        /// </summary>
        public static List<ParamUnreadHistory> GetUnreadHistory(string strCs, int nBetNr)
        {
            // Unlike GetHistory, this covers all Akten linked to the BetNr and adds Az, Rubrum and
            // Wegen from the join.
            return Read<ParamUnreadHistory>(strCs, _strHistory + ", A.AZ, A.RUBRUM, A.WEGEN from HISTORY H join AKTEN A on A.NR = H.AKTE "
                + "where H.GELESEN is null and H.ONLINE = 1 and H.AKTE in (select AKTE from AKTEBET where BETNR=:1) order by H.DATUM, H.HNR", nBetNr);
        }

        /// <summary>
        /// Markiert den Eintrag als gelesen; false, wenn es ihn in der Akte nicht gibt.
        /// </summary>
        public static bool HistoryEntryRead(string strCs, int nAkte, int nHNr, string strPath)
        {
            // :1 sets both GELESEN and MODIFIED to the same time. The statement has no unread
            // condition, so marking an entry again moves the time and still returns true.
            return RalmevoDBHelper.Exec(strCs, "update HISTORY set GELESEN=:1, MODIFIED=:1 where AKTE=:2 and HNR=:3", DateTime.Now, nAkte, nHNr) > 0;
        }
        #endregion

        #region Dateien und Diktate
        /// <summary>
        /// Die Datei des Eintrags; mit einer BetNr (außer -1) nur aus den Akten dieses Beteiligten.
        /// </summary>
        public static string HistoryGetFileName(string strCs, int nHNr, int nBetNr)
        {
            // Here -1, not the -10 used in GetHistory, lifts the Akte restriction. Null comes back
            // when the entry is missing or not reachable for that BetNr.
            return RalmevoDBHelper.Scalar(strCs, "select DATEI from HISTORY where HNR=:1 and (:2 = -1 or AKTE in (select AKTE from AKTEBET where BETNR=:2))",
                nHNr, nBetNr) as string;
        }

        public static string GetDiktatordner(string strCs, int nMaNr)
        {
            return RalmevoDBHelper.Scalar(strCs, "select DIKTATORDNER from MITARBEITER where MANR=:1", nMaNr) as string;
        }

        public static int DictateInsert(string strCs, int nMaNr, int nAkte, string strVon, string strPath, int nAnz, string strTyp, string strStatus)
        {
            // DictateHistoryInsert takes the number returned here as nNr for its DIKTAT column.
            return RalmevoDBHelper.Insert(strCs, "insert into DIKTATE (MANR, AKTE, VON, PFAD, ANZAHL, TYP, STATUS) values (:1, :2, :3, :4, :5, :6, :7)",
                nMaNr, nAkte, strVon, strPath, nAnz, strTyp, strStatus);
        }

        public static void DictateHistoryInsert(string strCs, int nMaNr, int nNr, string strUser, DateTime dt, string strStatus)
        {
            RalmevoDBHelper.Exec(strCs, "insert into DIKTATHISTORIE (DIKTAT, MANR, BENUTZER, DATUM, STATUS) values (:1, :2, :3, :4, :5)",
                nNr, nMaNr, strUser, dt, strStatus);
        }
        #endregion

        #region SQL für Plugins
        private static SqlBaseEnv InitCmd(SqlBaseEnv env, string strSql, List<ParamSql> lParams)
        {
            // Parameter values are passed in list order, so they bind to :1, :2 and so on; a null
            // list passes null as the argument array.
            return env.InitCmd(strSql, lParams == null ? null : lParams.Select(p => p.Value).ToArray());
        }

        /// <summary>
        /// Die Zeilen der Abfrage mit ihren Werten.
        /// </summary>
        public static LinkedList<object[]> ExecSqlQuery(string strCs, string strSql, List<ParamSql> lParams)
        {
            LinkedList<object[]> l = new LinkedList<object[]>();
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            using (IDataReader r = InitCmd(env, strSql, lParams).ExecReader())
            {
                while (r.Read())
                {
                    object[] ar = new object[r.FieldCount];
                    // GetValues copies the row into the array; null cells arrive as DBNull.Value,
                    // not as null.
                    r.GetValues(ar);
                    l.AddLast(ar);
                }
            }
            return l;
        }

        public static DataTable ExecSqlQueryIntoTable(string strCs, string strSql, List<ParamSql> lParams)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return InitCmd(env, strSql, lParams).Fill(new DataTable("Table"));
        }

        /// <summary>
        /// Führt die Anweisung aus; nRows erhält die Anzahl der Zeilen. Mit strSqlIdent wird vorher der neue Schlüssel
        /// abgefragt, in die Parameter mit AutoInc gesetzt und zurückgegeben; strSqlIdent2 erhält ihn danach als :1.
        /// Ohne strSqlIdent wird die Anzahl der Zeilen zurückgegeben.
        /// </summary>
        public static int ExecSqlNonQuery(string strCs, string strSql, string strSqlIdent, string strSqlIdent2, List<ParamSql> lParams, out int nRows)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                int nIdent = 0;
                if (!string.IsNullOrEmpty(strSqlIdent))
                {
                    // The key query runs before the statement so that the AutoInc parameters
                    // already hold the new key when the statement binds them.
                    nIdent = Convert.ToInt32(env.InitCmd(strSqlIdent).ExecScalar());
                    // A null parameter list is treated as empty, so no value is set.
                    foreach (ParamSql p in (lParams ?? new List<ParamSql>()).Where(p => p.AutoInc))
                        p.Value = nIdent;
                }
                nRows = InitCmd(env, strSql, lParams).ExecNonQuery();
                // strSqlIdent2 runs with nIdent as :1 even without strSqlIdent, in which case
                // nIdent is 0.
                if (!string.IsNullOrEmpty(strSqlIdent2))
                    env.InitCmd(strSqlIdent2, nIdent).ExecNonQuery();
                // All three statements share one connection and are committed together; if any of
                // them throws, Commit is not reached.
                env.Commit();
                return string.IsNullOrEmpty(strSqlIdent) ? nRows : nIdent;
            }
        }
        #endregion
    }
}
