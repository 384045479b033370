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
    public static class DBHelper2
    {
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
                bool b = r.Read();
                strRubrum = b ? r["RUBRUM"] as string : null;
                strAz = b ? r["AZ"] as string : null;
            }
        }

        public static ISqlBaseEnvHolder Env(string strDb) { throw new NotImplementedException("issue 9"); }
        public static void InviteUser(SqlBaseEnv env, int nBetNr, out string strMandantMail, out string strMandantName, out string strBenutzerName, out string strBetName) { throw new NotImplementedException("issue 9"); }

        #region Param*-Objekte
        private static PropertyInfo Prop(Type t, string strColumn)
        {
            PropertyInfo pi = t.GetProperty(strColumn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return (pi != null && pi.CanWrite) ? pi : null;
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
                        PropertyInfo pi = Prop(typeof(T), r.GetName(i));
                        if (pi == null || r.IsDBNull(i))
                            continue;
                        Type t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                        object v = r.GetValue(i);
                        pi.SetValue(o, t == typeof(TimeSpan) ? new TimeSpan(Convert.ToInt64(v))
                            : t.IsEnum ? Enum.ToObject(t, Convert.ToInt32(v)) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture));
                    }
                    l.Add(o);
                }
            }
            return l;
        }

        internal static List<T> Read<T>(string strCs, string strSql, params object[] args) where T : new()
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
                return Read<T>(env.InitCmd(strSql, args));
        }

        /// <summary>
        /// Schreibt die Eigenschaften von o in die gleichnamigen Spalten der Tabelle: mit nKey in die Zeile mit diesem
        /// Schlüssel (erste Spalte), sonst in eine neue Zeile, deren Schlüssel zurückgegeben wird.
        /// </summary>
        internal static int Save(SqlBaseEnv env, string strTable, object o, int? nKey = null)
        {
            List<string> lCols = new List<string>();
            using (IDataReader r = env.InitCmd("pragma table_info(" + strTable + ")").ExecReader())
                while (r.Read())
                    lCols.Add((string)r["name"]);
            List<string> lNames = new List<string>();
            List<object> lValues = new List<object>();
            foreach (string strCol in lCols.Skip(1))
            {
                PropertyInfo pi = Prop(o.GetType(), strCol);
                if (pi == null)
                    continue;
                object v = pi.GetValue(o);
                lNames.Add(strCol);
                lValues.Add(v is TimeSpan ? ((TimeSpan)v).Ticks : v);
            }
            if (nKey.HasValue)
            {
                lValues.Add(nKey.Value);
                env.InitCmd("update " + strTable + " set " + string.Join(", ", lNames.Select((n, i) => n + "=:" + (i + 1)))
                    + " where " + lCols[0] + "=:" + lValues.Count, lValues.ToArray()).ExecNonQuery();
                return nKey.Value;
            }
            return RalmevoDBHelper.Insert(env, "insert into " + strTable + " (" + string.Join(", ", lNames) + ") values ("
                + string.Join(", ", lNames.Select((n, i) => ":" + (i + 1))) + ")", lValues.ToArray());
        }

        internal static int Save(string strCs, string strTable, object o, int? nKey = null)
        {
            using (SqlBaseEnv env = new SqlBaseEnv(strCs))
            {
                int n = Save(env, strTable, o, nKey);
                env.Commit();
                return n;
            }
        }
        #endregion

        private static string Cs(LoginData loginData)
        {
            return ProviderConfiguration.Instance.Kanzleien[loginData.Kanzlei].Databases[loginData.Database].ConnectionString;
        }

        #region Termine und Aufgaben
        /// <summary>
        /// Termine des Benutzers (und die für alle) im Zeitraum mit den abgeleiteten Einträgen, in UTC.
        /// </summary>
        public static List<ParamTermin> GetTermine2(string strCs, string strUser, DateTime dtVon, DateTime dtBis, ILogger logger, bool bShowDone)
        {
            string strKuerzel = GetKuerzel(strCs, strUser);
            List<ParamTermin> l = Read<ParamTermin>(strCs, "select * from TERMINE where DATUM <= :1 and coalesce(DATUMBIS, DATUM) >= date(:2) "
                + "and coalesce(ANWALT, '') in ('', :3) and coalesce(GELOESCHT, 0) = 0 and (:4 = 1 or coalesce(ERLEDIGT, 0) = 0) order by DATUM",
                dtBis.ToLocalTime(), dtVon.ToLocalTime(), strKuerzel, bShowDone ? 1 : 0);
            return TermineTodosHelper.AddAdditionalTermine(l, strKuerzel, true).ToList();
        }

        public static ParamTermin FillTermin2(string strCs, int nFrNr)
        {
            ParamTermin pt = Read<ParamTermin>(strCs, "select * from TERMINE where FRNR=:1", nFrNr).FirstOrDefault();
            if (pt != null)
                TermineTodosHelper.ToUtc(ref pt);
            return pt;
        }

        public static int AddTermin2(string strCs, int nBetNr, LoginDataProv loginData, ParamTermin pt)
        {
            TermineTodosHelper.ToLocalTime(ref pt);
            pt.ZuletztGeaendertAm = DateTime.Now;
            pt.ZuletztGeaendertVon = loginData.User;
            return Save(strCs, "TERMINE", pt);
        }

        public static void ModifyTermin2(string strCs, int nBetNr, LoginDataProv loginData, ParamTermin pt)
        {
            TermineTodosHelper.ToLocalTime(ref pt);
            pt.ZuletztGeaendertAm = DateTime.Now;
            pt.ZuletztGeaendertVon = loginData.User;
            Save(strCs, "TERMINE", pt, pt.FrNr);
        }

        private static void HideExtra(ParamFrist pf, bool bShowExtra)
        {
            if (!bShowExtra)
                pf.Notizen = pf.Gespraechspartner = pf.Rufnummer = null;
        }

        /// <summary>
        /// Aufgaben des Benutzers im Zeitraum, in UTC; mit bShowPool auch die ohne Sachbearbeiter.
        /// </summary>
        public static List<ParamFrist> GetToDos(string strCs, string strUser, DateTime dtVon, DateTime dtBis, bool bShowDone, bool bShowPool, bool bShowExtra)
        {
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
            TermineTodosHelper.ToLocalTime(ref pf);
            pf.ZuletztGeaendertAm = DateTime.Now;
            return Save(strCs, "FRISTEN", pf);
        }

        public static void ModifyToDo(string strCs, int nBetNr, LoginDataProv loginData, ParamFrist pf)
        {
            TermineTodosHelper.ToLocalTime(ref pf);
            pf.ZuletztGeaendertAm = DateTime.Now;
            Save(strCs, "FRISTEN", pf, pf.FrNr);
        }

        public static void DeleteToDo(LoginData loginData, int nFrNr, string strUser)
        {
            RalmevoDBHelper.Exec(Cs(loginData), "delete from FRISTEN where FRNR=:1", nFrNr);
        }

        /// <summary>
        /// Die Benutzernamen aller Mitarbeiter.
        /// </summary>
        public static string[] GetMitarbeiter(string strCs)
        {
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
                return int.TryParse(RalmevoDBHelper.GetSystemVar(env, "Termindauer", 1), out n) ? n : (int?)null;
            }
        }

        public static string GetKuerzel(string strCs, string strUser)
        {
            return RalmevoDBHelper.Scalar(strCs, "select KUERZEL from MITARBEITER where BENUTZER=:1", strUser) as string;
        }

        public static List<ParamMitarbeiter> GetMaForTermine(string strCs)
        {
            return Read<ParamMitarbeiter>(strCs, "select MANR, KUERZEL, NAME from MITARBEITER order by KUERZEL");
        }
        #endregion

        public static List<ParamAkte> GetAkten(string strCs, int nBetNr, string strWildcard, bool bMitarbeiter, eAktenStatus status) { throw new NotImplementedException("issue 5"); }
        public static string[] GetRechte(string strCs, int nMaNr) { throw new NotImplementedException("issue 5"); }
        public static string[] GetMandantenRechte(string strCs, int nBetNr) { throw new NotImplementedException("issue 5"); }
        public static ParamBet GetBet(string strCs, LoginData loginData, int nBetNr) { throw new NotImplementedException("issue 5"); }
        public static ParamBet2 GetBet2(string strCs, LoginData loginData, int nBetNr) { throw new NotImplementedException("issue 5"); }
        public static int AddBeteiligter(LoginData loginData, string strMandant, string strAnrede, string strTelefon, string strTelefonGesch, string strTelefax,
            string strTelefaxPriv, string strAnsprechP, string strMobil, string strEmail, string strHomepage, string strFremdschNr, string strAbteilung,
            string strName2, string strTitel, string strPostfach, string strPlzPostfach, string strVorlagenId, string strTabBuchKreis, string strNotiz,
            string strStrHnrZusatzOrg, string strPlzOrtZusatzOrg, string strStrHnrZusatzLand, string strPlzOrtZusatzLand, string strZusatzfeld1Org,
            string strZusatzfeld2Org, string strZusatzfeld1Land, string strZusatzfeld2Land, string s27, string s28, string s29, string s30, DateTime? dt31, short? w32) { throw new NotImplementedException("issue 5"); }
        public static void AssignAddressToAkte(LoginData loginData, int nAkte, int nBetNr, int? n2, short w3, string s4, string s5, string s6, string s7) { throw new NotImplementedException("issue 5"); }
        public static int AddAkteWithMandantAndGegner(LoginData loginData, int nGegnerBetNr, string strAkte, string strMandantenRef, string strGegnerRef,
            string strGegenSV, string strBemerkung, short? wStatus, string strAblage, string strDiktatKuerzel, string strAnlKuerzel, string strBearbUser,
            string strSachbearbVoll, string strHAnKuerz, string strHAnVoll, string strBeteiligt, string strBereich, string s16, DateTime? dtVerkuendung,
            string strTypKZahlung, string strTypKForderung, string strVerfahren, string strDetailErg, string strVollmachtWg, decimal? dRechtsgebiet, out int nOut) { throw new NotImplementedException("issue 5"); }
        public static int AddAkteMandantGegner(LoginData loginData, int nAkteNr, int nMandantBetNr, string strMandantenRef, string strGegnerRef,
            string strBemerkung, string strBereich, string strVollmacht, short? wMandantrolle, decimal? dAnteil, string strKurzrubrum) { throw new NotImplementedException("issue 5"); }
        public static int AddBuchung(string strCs, ParamBuchung buchung) { throw new NotImplementedException("issue 5"); }
        public static List<ParamHistory> GetHistory(string strCs, int nAkte, int nBetNr) { throw new NotImplementedException("issue 5"); }
        public static List<ParamEingangspost> GetEingangspost(string strCs, int nMaNr) { throw new NotImplementedException("issue 5"); }
        public static List<ParamUnreadHistory> GetUnreadHistory(string strCs, int nBetNr) { throw new NotImplementedException("issue 5"); }
        public static bool HistoryEntryRead(string strCs, int nAkte, int nHNr, string strPath) { throw new NotImplementedException("issue 5"); }

        public static string HistoryGetFileName(string strCs, int nHNr) { throw new NotImplementedException("issue 6"); }
        public static string GetDiktatordner(string strCs, int nMaNr) { throw new NotImplementedException("issue 6"); }
        public static int DictateInsert(string strCs, int nBetNr, int nAkte, string strVon, string strPath, int nAnz, string strTyp, string strStatus) { throw new NotImplementedException("issue 6"); }
        public static void DictateHistoryInsert(string strCs, int nBetNr, int nNr, string strUser, DateTime dt, string strStatus) { throw new NotImplementedException("issue 6"); }
        public static LinkedList<object[]> ExecSqlQuery(string strCs, string strSql, List<ParamSql> lParams) { throw new NotImplementedException("issue 6"); }
        public static DataTable ExecSqlQueryIntoTable(string strCs, string strSql, List<ParamSql> lParams) { throw new NotImplementedException("issue 6"); }
        public static int ExecSqlNonQuery(string strCs, string strSql, string strSqlIdent, string strSqlIdent2, List<ParamSql> lParams, out int nIdent) { throw new NotImplementedException("issue 6"); }
    }
}
