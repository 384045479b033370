/*
 * Holds one outgoing mail notice: recipient address, subject, salutation, name, office data,
 * database and connection strings, a numeric BetNr, and a dictionary of Akte entries keyed by int.
 * AktenString joins the entries' texts into one line for display. A small status machine, advanced
 * by Sending, Sent and Error, feeds MailStatus and HasError. _status is never set explicitly, so a
 * new instance starts at the first enum value, Wartet.
 */
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class EMail
    {
        /// <summary>
        /// Member order matters: Wartet is value 0, so a new EMail reports "Wartet" until one of
        /// the status methods is called.
        /// </summary>
        public enum eStatus
        {
            Wartet,
            Versenden,
            Versendet,
            Fehler
        }

        private string _strAddress;
        public string Address { get { return _strAddress; } set { _strAddress = value; } }

        private string _strBetreff;
        public string Betreff { get { return _strBetreff; } set { _strBetreff = value; } }

        private string _strAnrede;
        public string Anrede { get { return _strAnrede; } set { _strAnrede = value; } }

        private string _strName;
        public string Name { get { return _strName; } set { _strName = value; } }
        // Kanzleidaten unbedingt setzen!
        private IKanzleiData _Kanzlei = null;
        public IKanzleiData Kanzlei { get { return _Kanzlei; } set { _Kanzlei = value; } }

        private string _strDatabase;
        public string Database { get { return _strDatabase; } set { _strDatabase = value; } }

        private string _strConnection;
        public string Connection { get { return _strConnection; } set { _strConnection = value; } }

        private int _nBetNr;
        public int BetNr { get { return _nBetNr; } set { _nBetNr = value; } }

        /// <summary>
        /// The capacity of 4 only presizes the dictionary. The setter can replace it, and
        /// AktenString then reads the new one.
        /// </summary>
        private Dictionary<int, Akte> _dictAkten = new Dictionary<int, Akte>(4);
        public Dictionary<int, Akte> Akten { get { return _dictAkten; } set { _dictAkten = value; } }

        public string AktenString
        {
            get
            {
                // Joins each Akte's ToString in the dictionary's enumeration order, separated by
                // ", ". For example, two entries give "R1   -   A1, R2   -   A2", and an empty
                // dictionary gives an empty string.
                StringBuilder sb = new StringBuilder(1024);
                foreach (Akte akte in Akten.Values)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(akte.ToString());
                }
                return sb.ToString();
            }
        }

        private eStatus _status;
        private string _strMailError;

        /// <summary>
        /// Returns the enum name, e.g. "Versendet", except for Fehler, where the stored error text
        /// follows "Fehler: ".
        /// </summary>
        public string MailStatus
        {
            get
            {
                if (_status == eStatus.Fehler)
                    return "Fehler: " + _strMailError;
                return _status.ToString();
            }
        }

        public void Sending() { _status = eStatus.Versenden; }
        public void Sent() { _status = eStatus.Versendet; }
        /// <summary>
        /// The error text is shown only while the status is Fehler. A later Sending or Sent call
        /// keeps _strMailError, but MailStatus no longer shows it.
        /// </summary>
        public void Error( string strError ) 
        { 
            _status = eStatus.Fehler;
            _strMailError = strError;
        }
        public bool HasError() { return _status == eStatus.Fehler; }

        /// <summary>
        /// Equality and hash code use only Nr. Two Akte with the same Nr but a different AZ or
        /// Rubrum therefore count as equal in sets and as keys.
        /// </summary>
        public class Akte
        {
            private List<int> _listHistoryEntries = new List<int>();

            private string _strAZ;
            public string AZ { get { return _strAZ; } set { _strAZ = value; } }
            private string _strRubrum;
            public string Rubrum { get { return _strRubrum; } set { _strRubrum = value; } }
            private int _nr;
            public int Nr { get { return _nr; } set { _nr = value; } }
            public List<int> HistoryEntries { get { return _listHistoryEntries; } set { _listHistoryEntries = value; } }

            public Akte( int nNr, string strAZ, string strRubrum )
            {
                _nr = nNr;
                _strAZ = strAZ;
                _strRubrum = strRubrum;
            }

            public override int GetHashCode()
            {
                return this.Nr;
            }

            public override bool Equals(object obj)
            {
                Akte akte = obj as Akte;
                if (null == akte) return false;
                return this.Nr == akte.Nr;
            }

            /// <summary>
            /// The format is Rubrum, three spaces, a dash, three spaces, then AZ. A null part
            /// appends nothing, leaving only the separator.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder(128);
                sb.Append(Rubrum).Append("   -   ").Append(AZ);
                return sb.ToString();
            }
        }
    }
}
