/*
 * What the provider and the OnlineAkte portal share across remoting: the login data, the
 * exception the provider answers with, the provider's interface and the portal's publish contract.
 */
using System;
using System.Runtime.Serialization;
using AdvoNetCommon.RalmevoDB;
using AdvoNetCommon.Enums;

namespace AdvoNetCommon
{
    /// <summary>
    /// Fehler, den der Provider dem Portal meldet; Code ist einer der CsUtils.Err*-Werte oder 0.
    /// </summary>
    [Serializable]
    public class AdvoNetException : Exception
    {
        /// <summary>
        /// Set only by the two-argument constructor or by deserialization; the message-only
        /// constructor leaves it at 0.
        /// </summary>
        public int Code { get; private set; }

        public AdvoNetException(string strMessage) : base(strMessage) { }

        public AdvoNetException(string strMessage, int nCode) : base(strMessage)
        {
            Code = nCode;
        }

        /// <summary>
        /// Runs when the exception is deserialized, for example after crossing remoting, and reads
        /// back the Code that GetObjectData stored, so both methods must use the same key name.
        /// </summary>
        protected AdvoNetException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // GetInt32 throws a SerializationException if the stream has no Code entry.
            Code = info.GetInt32("Code");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call stores the message, stack trace and other Exception data before Code
            // is added.
            base.GetObjectData(info, context);
            info.AddValue("Code", Code);
        }
    }

    /// <summary>
    /// Serializable so the login data can be passed by value in the provider and portal calls
    /// below.
    /// </summary>
    [Serializable]
    public class LoginDataProv
    {
        /// <summary>
        /// The members have no explicit numbers, so they are 0 to 5 in declaration order; inserting
        /// or reordering members changes the numbers a serialized LoginDataProv carries.
        /// </summary>
        public enum eLoginType
        {
            Mitarbeiter,
            Mandant,
            Anwalt,
            GerichtsvollzieherBetNr,
            OnlineAkte,
            OnlineAkteVollzug
        }

        public string User { get; set; }
        public string Password { get; set; }
        public eLoginType LoginType { get; set; }
    }

    /// <summary>
    /// DBHelper2.Cs looks up the connection string by Kanzlei and then by Database, so both must
    /// name configured entries.
    /// </summary>
    [Serializable]
    public class LoginData : LoginDataProv
    {
        public string Kanzlei { get; set; }
        public string Database { get; set; }
    }

    /// <summary>
    /// Was das Portal beim Provider einer Kanzlei-Datenbank aufruft.
    /// </summary>
    public interface IRalmevoProvider
    {
        string Kanzlei { get; }
        string Database { get; }
        int GetVersion();
        string CheckMandant(LoginDataProv loginData);
        /// <summary>
        /// nStartRow and nMaxRows select a window of the search result; GetAktenCount takes the
        /// same search text without a window.
        /// </summary>
        AKTENDataTable GetAkten(LoginDataProv loginData, string strSearch, int nStartRow, int nMaxRows);
        int GetAktenCount(LoginDataProv loginData, string strSearch);
        HISTORYDataTable GetHistory(LoginDataProv loginData, int nAkte);
        BETEILIGTEDataTable GetBeteiligte(LoginDataProv loginData, int nAkte);
        FAUFSTATUSDataTable GetFaufStatus(LoginDataProv loginData, int nAkte);
        FAUFDataTable GetFauf(LoginDataProv loginData, int nAkte);
        FORDERUNGENDataTable GetForderungen(LoginDataProv loginData, int nAkte);
        BUCHUNGENDataTable GetBuchungen(LoginDataProv loginData, int nAkte);
        /// <summary>
        /// Files are moved in byte ranges rather than whole: a length query, then parts by offset
        /// and count; writing mirrors this with CreateFile and WriteToFile.
        /// </summary>
        int GetFileLength(LoginDataProv loginData, string strFileName);
        byte[] GetFilePart(LoginDataProv loginData, string strFileName, int nOffset, int nCount);
        bool CreateFile(LoginDataProv loginData, string strFileName, int nLength);
        void WriteToFile(LoginDataProv loginData, string strFileName, int nOffset, byte[] buff);
        string GetHistoryDir(LoginDataProv loginData, int nAkte);
        void AddHistoryEntry(LoginDataProv loginData, int nAkte, string strDesc, string strFile);
        /// <summary>
        /// This overload takes date, user, type, text, inbox flag and online visibility explicitly,
        /// while the short one takes only a description and a file.
        /// </summary>
        void AddHistoryEntry(LoginDataProv loginData, int nAkteNr, DateTime dt, string strUser, string strArt, string strText, string strFile, bool bPosteingang, bool bVisibleOnline);
        TERMINEDataTable GetTermine(LoginDataProv loginData, DateTime dtStart, DateTime dtEnd, int nAkte);
        void DeleteTermin(LoginDataProv loginData, int nTermin);
        /// <summary>
        /// Returns an int and passes a second number back through nGegnerNr, so the caller gets two
        /// results from one call.
        /// </summary>
        int AddAkte(LoginDataProv loginData, string strWegen, string strReferat, string strSachbearbeiter, string strNotizen, string strVSTAB,
            string Anrede, string strTitel, string strVorname, string strName, string strZusatz, string strStrasse, string strPLZ, string strOrt, string strLand, string strRechtsform,
            DateTime dtGebDat, string strTelefon, string strTelefax, string strEMail, string strBAnrede, string strKundenNr, out int nGegnerNr);
        int AddGesVertreter(LoginDataProv loginData, int nAkte, int nGegnerNr, string Anrede, string strTitel, string strVorname, string strName, string strZusatz, string strStrasse, string strPLZ, string strOrt, string strLand,
            string strStellung, string strBetreff);
        int AddForderung(LoginDataProv loginData, int nAkte, string strFText, string strRechnungsNr, decimal nFBetrag, DateTime dtFDate,
            artForderung fArt, decimal nFZins, DateTime dtZinsBeginn);
        /// <summary>
        /// If every argument is a string, C# overload resolution picks this string[] form; any
        /// non-string argument selects the object[] form below.
        /// </summary>
        string[] CallFunction(LoginDataProv loginData, string strVerb, params string[] strParams);
        object[] CallFunction(LoginDataProv loginData, string strVerb, params object[] objParams);
    }

    /// <summary>
    /// Vertrag des Portal-Servers: ein Provider wird für Kanzlei und Datenbank freigegeben.
    /// Ein falsches Kanzlei-Kennwort beantwortet er mit einer AdvoNetException mit Code CsUtils.ErrLogin.
    /// </summary>
    public interface IOnlineAkteServer
    {
        /// <summary>
        /// Unpublish takes the same Kanzlei, password and database as Publish, but no provider.
        /// </summary>
        void Publish(string strKanzlei, string strPassword, string strDatabase, IRalmevoProvider provider);
        void Unpublish(string strKanzlei, string strPassword, string strDatabase);
    }
}

namespace AdvoNetCommon.Enums
{
    /// <summary>
    /// The members have no explicit numbers, so they are 0 to 3 in declaration order, and
    /// reordering them changes their numeric values.
    /// </summary>
    public enum artForderung
    {
        Hauptforderung,
        Nebenforderung,
        Kosten,
        Zinsen
    }
}
