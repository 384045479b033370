/*
 * Database code of the functions the portal calls through CallFunction: records as Param*
 * objects, appointments, to-dos, parties, Akten, history, dictations, bookings and plugin SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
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

        public static List<ParamTermin> GetTermine2(string strCs, string strUser, DateTime dtVon, DateTime dtBis, ILogger logger, bool bShowDone) { throw new NotImplementedException("issue 4"); }
        public static List<ParamFrist> GetToDos(string strCs, string strUser, DateTime dtVon, DateTime dtBis, bool bShowDone, bool bShowPool, bool bShowExtra) { throw new NotImplementedException("issue 4"); }
        public static int AddTermin2(string strCs, int nBetNr, LoginDataProv loginData, ParamTermin pt) { throw new NotImplementedException("issue 4"); }
        public static void ModifyTermin2(string strCs, int nBetNr, LoginDataProv loginData, ParamTermin pt) { throw new NotImplementedException("issue 4"); }
        public static ParamTermin FillTermin2(string strCs, int nFrNr) { throw new NotImplementedException("issue 4"); }
        public static int AddToDo(string strCs, int nBetNr, LoginDataProv loginData, ParamFrist pf) { throw new NotImplementedException("issue 4"); }
        public static void ModifyToDo(string strCs, int nBetNr, LoginDataProv loginData, ParamFrist pf) { throw new NotImplementedException("issue 4"); }
        public static ParamFrist FillToDo(string strCs, int nFrNr, string strUser, bool bShowExtra) { throw new NotImplementedException("issue 4"); }
        public static void DeleteToDo(LoginData loginData, int nFrNr, string strUser) { throw new NotImplementedException("issue 4"); }
        public static string[] GetMitarbeiter(string strCs) { throw new NotImplementedException("issue 4"); }
        public static int? GetTerminDauer(string strCs) { throw new NotImplementedException("issue 4"); }
        public static string GetKuerzel(string strCs, string strUser) { throw new NotImplementedException("issue 4"); }
        public static List<ParamMitarbeiter> GetMaForTermine(string strCs) { throw new NotImplementedException("issue 4"); }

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
