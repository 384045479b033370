using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Velvitra.Ext;
using Velvitra.OnlineAkte.ClientServer;

using AdvoNetCommon;
using AdvoNetCommon.RalmevoDB;
using AdvoNetCommon.Enums;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class RalmevoProvider : MarshalByRefObject, IRalmevoProvider
    {
        private decimal _RalmevoDBVersion = -1;

        SortedList<String, KeyValuePair<String, String>> _listPathReplacement;

        /// <summary>
        /// Event, durch welches andere Clients (in der selben Anwendung) über Änderungen durch diesen Client benachrichtigt werden
        /// </summary>
        public event System.EventHandler<AddedToHistoryEventArgs> NewHistoryEntry;

        /// <summary>
        /// Eventargs für AddedToHistoryEventArgs
        /// </summary>
        public class AddedToHistoryEventArgs : EventArgs
        {
            public int AkteNr { get; set; }
            public string Az { get; set; }
            public string Rubrum { get; set; }
            public DateTime Angelegt { get; set; }
            public string User { get; set; }
            public string Art { get; set; }
            public string Text { get; set; }
            public string File { get; set; }
            public bool PosteingangForAll { get; set; }
            public bool PosteingangForSb { get; set; }
            public bool VisibleOnline { get; set; }

            public AddedToHistoryEventArgs(int nAkte, string strText, string strFile)
            {
                AkteNr = nAkte;
                Text = strText;
                File = strFile;
            }

            public AddedToHistoryEventArgs(int nAkteNr, string strAz, string strRubrum, DateTime dt, string strUser, string strArt, string strText, string strFile, bool bPosteingangForAll, bool bPosteingangForSb, bool bVisibleOnline)
            {
                AkteNr = nAkteNr;
                Az = strAz;
                Rubrum = strRubrum;
                Angelegt = dt;
                User = strUser;
                Art = strArt;
                Text = strText;
                File = strFile;
                PosteingangForAll = bPosteingangForAll;
                PosteingangForSb = bPosteingangForSb;
                VisibleOnline = bVisibleOnline;
            }
        }

        public RalmevoProvider(string strKanzlei, string strDatabase, string strConnectionString, string strKanzleiPass)
        {
            _listPathReplacement = new SortedList<String, KeyValuePair<String, String>>(new ReverseStringLengthComparer());

            _strKanzlei = strKanzlei;
            _strKanzleiPass = strKanzleiPass;
            _strDatabase = strDatabase;
            _strConnectionString = strConnectionString;
        }

        public void AddPathReplacement(string strStart, string strReplace, string strStandort)
        {
            _listPathReplacement.Add(strStart, new KeyValuePair<string, string>(strReplace, strStandort));
        }



        #region IRalmevoProvider Member

        /// <summary>

        /// Provider darf nur bei Verwendung der Lizenz entsorgt werden
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Name der Kanzlei
        /// </summary>
        public string Kanzlei
        {
            get { return _strKanzlei; }
        }

        /// <summary>
        /// Datenbank der Kanzlei
        /// </summary>
        public string Database
        {
            get { return _strDatabase; }
        }

        public string HashKey
        {
            get { return _strKanzlei + "*#*#" + _strDatabase; }
        }

        string _strDatabase;
        string _strConnectionString;
        string _strKanzlei;
        string _strKanzleiPass;

        ILogger _logger;

        internal ILogger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Version der RalmeVo-Datenbank
        /// </summary>
        public decimal RalmevoDBVersion
        {
            get { return _RalmevoDBVersion; }
            set { _RalmevoDBVersion = value; }
        } 

        private int GetBetNr(LoginDataProv loginData)
        {
            if (RalmevoDBVersion < 0)
            {
                RalmevoDBVersion = RalmevoDBHelper.GetDbVersion(_strConnectionString);
            }

            int nBetNr = RalmevoDBHelper.GetBetNr(_strConnectionString, loginData, _strKanzlei, _strKanzleiPass);
            if (nBetNr == -1)
            {
                Log(string.Format("{0}: Falscher Name oder falsches Kennwort bei Anmeldeversuch als {1}", loginData.User, loginData.LoginType));
                throw new AdvoNetException("Falscher Name oder falsches Kennwort", CsUtils.ErrLogin);
            }
            return nBetNr;
        }

        private void Log(string strMsg)
        {
            if (_logger != null)
                _logger.Log(Database + " / " + strMsg, eLogLevel.information);
        }

        /// <summary>
        /// Löscht einen Termin in Ralmevo
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nTermin">FRNR des Termins</param>
        public void DeleteTermin(LoginDataProv loginData, int nTermin)
        {
           
            int nBetNr = GetBetNr(loginData);
            Log(string.Format("{0}: DeleteTermin von FRNR {1}", loginData.User, nTermin));

             RalmevoDBHelper.DeleteTermin(_strConnectionString, nBetNr, loginData,  nTermin);
        }


        /// <summary>
        /// Entfernt Pfadersetzungen
        /// </summary>
        /// <param name="strPath"></param>
        /// <returns></returns>
        public string ModifyPath(string strPath, out string strStandort)
        {
            strStandort = null;
            if (string.IsNullOrEmpty(strPath))
            {
                return strPath;
            }

            foreach (KeyValuePair<String, KeyValuePair<String, String>> pair in _listPathReplacement)
            {
                if (strPath.StartsWith(pair.Key, StringComparison.CurrentCultureIgnoreCase))
                {
                    strStandort = pair.Value.Value;
                    return pair.Value.Key + strPath.Substring(pair.Key.Length);
                }
            }
            return strPath;

        }

        /// <summary>
        /// Wie ModifyPath, für Dateien der Akten: der Pfad muss im Ordner der Aktendateien (Systemvariable Historie) liegen.
        /// </summary>
        internal string ModifyFilePath(string strPath, out string strStandort)
        {
            string strBase = RalmevoDBHelper.GetHistoryBaseDir(_strConnectionString);
            strBase = string.IsNullOrEmpty(strBase) ? null : Path.GetFullPath(strBase).TrimEnd('\\', '/');
            string strFull = string.IsNullOrEmpty(strPath) ? string.Empty : Path.GetFullPath(strPath);
            if (strBase == null || strFull.Length <= strBase.Length || !strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase)
                || (strFull[strBase.Length] != '\\' && strFull[strBase.Length] != '/'))
            {
                throw new AdvoNetException(string.Format("Die Datei {0} liegt nicht im Ordner der Akten.", strPath));
            }
            return ModifyPath(strPath, out strStandort);
        }

        /// <summary>
        /// Gibt die Versionsnummer des Servers zurück (aus der gestarteten Anwendung).
        /// </summary>
        /// <returns></returns>
        public int GetVersion()
        {
            return CsUtils.VersionToInt(Assembly.GetEntryAssembly().GetName().Version);
        }

        /// <summary>
        /// Gibt die Historie einer Akte aus
        /// </summary>
        /// <param name="loginData">Information zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <returns></returns>
        public HISTORYDataTable GetHistory(LoginDataProv loginData, int nAkte)
        {
            int nBetNr = GetBetNr(loginData);
            if (loginData.LoginType == LoginDataProv.eLoginType.OnlineAkteVollzug ||
                loginData.LoginType == LoginDataProv.eLoginType.OnlineAkte)
                nBetNr = -10;

            Log(string.Format("{0}: Aktengeschichte zu Akte {1} ausgegeben", loginData.User, nAkte));
            return RalmevoDBHelper.FillHistory(_strConnectionString, nAkte, nBetNr);
        }

        /// <summary>
        /// Gibt die Akten aus der Datenbank zurück
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="strSearch">Suchname für die Akte</param>
        /// <param name="nStartRow">Einstiegszeile für die Ausgabe</param>
        /// <param name="nMaxRows">Anzahl der Zeilen</param>
        /// <returns></returns>
        public AKTENDataTable GetAkten(LoginDataProv loginData, string strSearch, int nStartRow, int nMaxRows)
        {
            int nBetNr = GetBetNr(loginData);

            if (loginData.LoginType != LoginDataProv.eLoginType.Anwalt &&
                loginData.LoginType != LoginDataProv.eLoginType.GerichtsvollzieherBetNr)
                nBetNr = -10;

            Log(string.Format("{0}: Aktensuche nach {1} ab Zeile {2} mit Anzahl {3}", loginData.User, strSearch, nStartRow, nMaxRows));
            return RalmevoDBHelper.SearchAkten(_strConnectionString, nBetNr, strSearch, nStartRow, nMaxRows);
        }

        /// <summary>
        /// Gibt die Anzahl der in Ralmevo verzeichneten Akten zurück
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="strSearch">Suchbegriff</param>
        /// <returns></returns>
        public int GetAktenCount(LoginDataProv loginData, string strSearch)
        {
            int nBetNr = GetBetNr(loginData);
            if (loginData.LoginType != LoginDataProv.eLoginType.Anwalt &&
                loginData.LoginType != LoginDataProv.eLoginType.GerichtsvollzieherBetNr)
                nBetNr = -10;

            Log(string.Format("{0}: Ermittele Anzahl der Akten für Suchbegriff {1}", loginData.User, strSearch));
            return RalmevoDBHelper.SearchAktenCount(_strConnectionString, nBetNr, strSearch);
        }

        /// <summary>
        /// Gibt die Parteien zu einer Akte zurück
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <returns></returns>
        public BETEILIGTEDataTable GetBeteiligte(LoginDataProv loginData, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            Log(string.Format("{0}: Beteiligte zu Akte {1} ausgegeben", loginData.User, nAkte));
            if (RalmevoDBVersion >= 3.1M)
                return RalmevoDBHelper.FillBeteiligte3_1(_strConnectionString, nAkte);

            return RalmevoDBHelper.FillBeteiligte(_strConnectionString, nAkte);
        }

        /// <summary>
        /// Gibt den Forderungsstatus zurück
        /// </summary>
        /// <param name="loginData">Login Daten</param>
        /// <param name="nAkte">ID der Akte</param>
        /// <returns>Das Forderungskonto</returns>
        public FAUFSTATUSDataTable GetFaufStatus(LoginDataProv loginData, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            Log(string.Format("{0}: Forderungskonto zu Akte {1} ausgegeben", loginData.User, nAkte));
            return RalmevoDBHelper.FillFaufStatus(_strConnectionString, nAkte);
        }

        /// <summary>
        /// Gibt die Forderungsaufstellung zur Akte aus
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <returns></returns>
        public FAUFDataTable GetFauf(LoginDataProv loginData, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            Log(string.Format("{0}: Forderungsaufstellung zu Akte {1} ausgegeben", loginData.User, nAkte));
            return RalmevoDBHelper.FillFauf(_strConnectionString, nAkte);
        }

        /// <summary>
        /// Gibt die Gesamtgröße einer Datei zurück
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="strFileName">Dateiname (kompletter Pfad)</param>
        /// <returns></returns>
        public int GetFileLength(LoginDataProv loginData, string strFileName)
        {
            int nBetrNr = GetBetNr(loginData);
            string strStandort;
            strFileName = ModifyFilePath(strFileName, out strStandort);

            try
            {
                FileStream fs = File.OpenRead(strFileName);
                int nLength = (int)fs.Length;
                fs.Close();
                Log(string.Format("{0}: Datei {1} wird angefordert", loginData.User, strFileName));
                return nLength;
            }
            catch (Exception ex)
            {
                Log(string.Format("{0}: Datei {1} konnte nicht übertragen werden: {2}", loginData.User, strFileName, ex.Message));
                string strMessage = ex.Message;
                if (loginData.LoginType == LoginDataProv.eLoginType.Anwalt)

                {
                    if (ex is DirectoryNotFoundException || ex is FileNotFoundException)
                    {
                        strMessage = "Die Datei " + Path.GetFileName(strFileName) + " wurde nicht gefunden.";
                    }
                }

                throw new AdvoNetException(strMessage);
            }
        }

        /// <summary>
        /// Gibt Teile einer Datei zurück
        /// </summary>
        /// <param name="strFileName">Dateiname (kompletter Pfad)</param>
        /// <param name="nOffset"></param>
        /// <param name="nCount"></param>
        /// <returns></returns>
        public byte[] GetFilePart(LoginDataProv loginData, string strFileName, int nOffset, int nCount)
        {
            FileStream fs = null;
            try
            {
                int nBetrNr = GetBetNr(loginData);
                string strStandort;
                strFileName =  ModifyFilePath(strFileName, out strStandort);

                fs = File.OpenRead(strFileName);
                byte[] abData = new byte[nCount];
                fs.Seek(nOffset, SeekOrigin.Begin);
                fs.Read(abData, 0, nCount);
                if(nOffset + nCount >= fs.Length)
                {
                    Log(string.Format("{0}: Datei {1} wurde übertragen", loginData.User, strFileName));
                }
                fs.Close();
                fs = null;
                return abData;
            }
            catch (Exception ex)
            {
                Log(string.Format("{0}: Dateiteil von {1} ({2}, {3}) konnte nicht übertragen werden: {4}",
                    loginData.User, strFileName, nOffset, nCount, ex.Message));
                if (ex.GetType() == typeof(AdvoNetException))
                    throw;
                throw new AdvoNetException(ex.Message);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
        }

        /// <summary>
        /// Gibt die Forderungen zu einer Akte aus
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <returns></returns>
        public FORDERUNGENDataTable GetForderungen(LoginDataProv loginData, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            Log(string.Format("{0}: Forderungen zu Akte {1} ausgegeben", loginData.User, nAkte));
            return RalmevoDBHelper.FillForderungen(_strConnectionString, nAkte);
        }

        /// <summary>
        /// Gibt die Buchungen zu einer Akte aus
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <returns></returns>
        public BUCHUNGENDataTable GetBuchungen(LoginDataProv loginData, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            Log(string.Format("{0}: Buchungen zu Akte {1} ausgegeben", loginData.User, nAkte));
            return RalmevoDBHelper.FillBuchungen(_strConnectionString, nAkte);
        }

        /// <summary>
        /// Prüft, ob ein Benutzer im angegebenen Mandanten existiert
        /// </summary>
        /// <param name="loginData">Informationen zu Anmeldung</param>
        /// <returns>Informationsmeldung</returns>
        public string CheckMandant(LoginDataProv loginData)
        {
            int nBetrNr = GetBetNr(loginData);
            return null;
        }

        /// <summary>
        /// Fügt einen Eintrag in die Aktengeschichte ein.
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <param name="strDesc">Kurzinformation</param>
        /// <param name="strFile">Name bzw. Pfad der Datei</param>
        public void AddHistoryEntry(LoginDataProv loginData, int nAkte, string strDesc, string strFile)
        {
            int nBetrNr = GetBetNr(loginData);
            DateTime dtNow = DateTime.Now;
            string strArt = "Eingangspost Onlineakte";
            RalmevoDBHelper.AddHistoryEntry(_strConnectionString, nAkte,
                (loginData.LoginType == LoginDataProv.eLoginType.Anwalt) ? nBetrNr : 0, dtNow,
                loginData.User, strArt, strDesc, strFile, "Onlineakte", false, true, true);
            Log(string.Format("{0}: Neuer Eintrag in die Aktengeschichte zu Akte {1}", loginData.User, nAkte));
            if (NewHistoryEntry != null)
            {
                string strAz, strRubrum;
                DBHelper2.GetAktenDaten(_strConnectionString, nAkte, out strRubrum, out strAz);
                NewHistoryEntry(this, new AddedToHistoryEventArgs(nAkte, strAz, strRubrum, dtNow,
                    loginData.User, strArt, strDesc, strFile, false, true, true));
            }
        }

        /// <summary>
        /// Fügt einen Eintrag in die Aktengeschichte ein
        /// </summary>
        /// <param name="loginData"></param>
        /// <param name="nAkte"></param>
        /// <param name="dt"></param>
        /// <param name="strArt"></param>
        /// <param name="strText"></param>
        /// <param name="strFile"></param>
        public void AddHistoryEntry(LoginDataProv loginData, int nAkteNr, DateTime dt, string strUser, string strArt, string strText, string strFile, bool bPosteingang, bool bVisibleOnline)
        {
            if (dt == DateTime.MinValue)
            {
                dt = DateTime.Now;
            }

            int nBetrNr = GetBetNr(loginData);

            if (strArt == "Download aus Online-Akte" || strArt == "Download aus Onlineakte")
            {
                KanzleiElement kanzlei = ProviderConfiguration.Instance.Kanzleien[Kanzlei];
                bool bAddDownloads = true;
                if (kanzlei != null && kanzlei.LogDownloadsInHistory != "y")
                {
                    bAddDownloads = false;
                }

                if (bAddDownloads)
                {
                    RalmevoDBHelper.AddHistoryEntry(_strConnectionString, nAkteNr,
                        (loginData.LoginType == LoginDataProv.eLoginType.Anwalt) ? nBetrNr : 0, dt, strUser,
                        strArt, strText, strFile, "Onlineakte", false, false /* Posteingang wird bestimmt, indem die Datei ausgefüllt wird */, bVisibleOnline);
                }
            }
            else
            {
                /* Realer Posteingang */
                RalmevoDBHelper.AddHistoryEntry(_strConnectionString, nAkteNr,
                        (loginData.LoginType == LoginDataProv.eLoginType.Anwalt) ? nBetrNr : 0, dt, strUser,
                        strArt, strText, strFile, "Onlineakte", false, bPosteingang, bVisibleOnline);
                if (NewHistoryEntry != null)
                {
                    string strAz, strRubrum;
                    DBHelper2.GetAktenDaten(_strConnectionString, nAkteNr, out strRubrum, out strAz);
                    NewHistoryEntry(this, new AddedToHistoryEventArgs(nAkteNr, strAz, strRubrum, dt, strUser,
                        strArt, strText, strFile, false, bPosteingang, bVisibleOnline));
                }
            }
            Log(string.Format("{0}: Neuer Eintrag in die Aktengeschichte zu Akte {1}, {2}", loginData.User, nAkteNr, strArt));
        }

        /// <summary>
        /// Schreibt in eine hochgeladene Datei auf dem Server
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="strFileName">Dateiname</param>
        /// <param name="nOffset">Start des zu übertragenden Datenteils innerhalb der Datei</param>
        /// <param name="buff">Zu übertragender Datenblock</param>
        public void WriteToFile(LoginDataProv loginData, string strFileName, int nOffset, byte[] buff)
        {
            int nBetrNr = GetBetNr(loginData);
            string strStandort;
            strFileName = ModifyFilePath(strFileName, out strStandort);
            try
            {
                using (FileStream out1 = new FileStream(strFileName,
                    FileMode.Open, FileAccess.Write))
                {
                if (nOffset + buff.Length > out1.Length)
                {
                   throw new AdvoNetException(string.Format("Fehler beim Schreiben in die hochgeladene Datei {0}: Es wurde versucht, hinter das Ende der Datei zu schreiben.", strFileName));
                }
 
                out1.Seek(nOffset, SeekOrigin.Begin);
               using (BinaryWriter wr1 = new BinaryWriter(out1))
               {
                   wr1.Write(buff);
               }
             }
            }
            catch (Exception ex)
            {
                Log(string.Format("Fehler beim Schreiben in die hochgeladene Datei {0}: {1}", strFileName, ex.ToString()));
                throw new AdvoNetException(ex.Message);
            }
        }

        /// <summary>
        /// Erstellt auf dem Server eine neue Datei, welche dann mit WriteToFile beschrieben wird.
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="strFileName">Dateiname</param>
        /// <param name="nLength">Länge der Datei in Bytes</param>
        /// <returns>Boolean, ob Datei erstellt wurde, bzw Fehlermeldung</returns>
        public bool CreateFile(LoginDataProv loginData, string strFileName, int nLength)
        {
            int nBetrNr = GetBetNr(loginData);
            string strStandort;
            strFileName = ModifyFilePath(strFileName, out strStandort);
            if (File.Exists(strFileName))
                return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strFileName));
                FileStream f = File.Create(strFileName);
                f.SetLength(nLength);
                f.Close();
                return true;
            }
            catch (Exception ex)
            {
                throw new AdvoNetException(ex.Message);
            }
        }

        /// <summary>
        /// Liefert ein Verzeichnis, in welches eine Datei kopiert werden kann
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="nAkte">Aktenzähler</param>
        /// <returns>Verzeichnis</returns>
        public string GetHistoryDir(LoginDataProv loginData, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            if (loginData.LoginType != LoginDataProv.eLoginType.Anwalt)
            {
                nBetrNr = -1;
            }
            return RalmevoDBHelper.GetHistoryDir(_strConnectionString, nAkte, string.Empty,
                (loginData.LoginType == LoginDataProv.eLoginType.Anwalt) ? loginData.User : string.Empty, nBetrNr);
        }

        /// <summary>
        /// Sucht die Termine zur Akte / Sachbearbeiter bzw. gibt den gesamten Terminkalender aus
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="dtStart">Start des Ausgabezeitraums</param>
        /// <param name="dtEnd">Ende des Ausgabezeitraums</param>
        /// <param name="nAkte"></param>
        /// <returns></returns>
        public TERMINEDataTable GetTermine(LoginDataProv loginData, DateTime dtStart, DateTime dtEnd, int nAkte)
        {
            int nBetrNr = GetBetNr(loginData);
            Log(string.Format("{0}: Terminliste von {1} bis {2} zu Akte {3}", loginData.User, dtStart, dtEnd, nAkte));
            return RalmevoDBHelper.GetTermine(_strConnectionString, nBetrNr, loginData,  dtStart, dtEnd, nAkte);
        }

        /// <summary>
        /// Fügt eine Akte in die Abvoware-Datenbank ein
        /// </summary>
        /// <param name="loginData"></param>
        /// <param name="CPWEGEN">Gegner, Bezeichnung der Akte</param>
        /// <param name="CPLFDN">Referat</param>
        /// <param name="CPBEARBEITERBUAK"></param>
        /// <param name="CPNOTIZEN"></param>
        /// <param name="CPSTORNO"></param>
        /// <param name="strVSTAB"></param>
        /// <param name="Anrede"></param>
        /// <param name="strTitel"></param>
        /// <param name="strVorname"></param>
        /// <param name="strName"></param>
        /// <param name="strZusatz"></param>
        /// <param name="strStrasse"></param>
        /// <param name="strPLZ"></param>
        /// <param name="strOrt"></param>
        /// <param name="strLand"></param>
        /// <param name="strRechtsform"></param>
        /// <param name="dtGebDat"></param>
        /// <param name="strTelefon"></param>
        /// <param name="strTelefax"></param>
        /// <param name="strEMail"></param>
        /// <param name="strBAnrede"></param>
        /// <param name="strKundenNr"></param>
        /// <param name="nGegnerNr">Adressnummer des Gegners</param>
        /// <returns>Aktenzähler</returns>
        public int AddAkte(LoginDataProv loginData, string strWegen, string strReferat, string strSachbearbeiter, string strNotizen, string strVSTAB,
            string Anrede, string strTitel, string strVorname, string strName, string strZusatz, string strStrasse, string strPLZ, string strOrt, string strLand, string strRechtsform,
        DateTime dtGebDat, string strTelefon, string strTelefax, string strEMail, string strBAnrede, string strKundenNr, out int nGegnerNr)
        {
            int nBetrNr = GetBetNr(loginData);
            return RalmevoDBHelper.AddAkte(_strConnectionString, nBetrNr, strWegen, strReferat, strSachbearbeiter, strNotizen, 
                strVSTAB, Anrede, strTitel, strVorname, strName, strZusatz, strStrasse, strPLZ, strOrt, strLand,
                strRechtsform, dtGebDat, strTelefon, strTelefax, strEMail, strBAnrede, strKundenNr, out nGegnerNr);
        }

        /// <summary>
        /// Fügt eine Gegner (gesetzlichen Vertreter) in die Datenbank ein
        /// </summary>
        /// <param name="loginData"></param>
        /// <param name="nAkte"></param>
        /// <param name="nGegnerNr"></param>
        /// <param name="Anrede"></param>
        /// <param name="strTitel"></param>
        /// <param name="strVorname"></param>
        /// <param name="strName"></param>
        /// <param name="strZusatz"></param>
        /// <param name="strStrasse"></param>
        /// <param name="strPLZ"></param>
        /// <param name="strOrt"></param>
        /// <param name="strLand"></param>
        /// <param name="strStellung"></param>
        /// <param name="strBetreff"></param>
        /// <returns></returns>
        public int AddGesVertreter(LoginDataProv loginData, int nAkte, int nGegnerNr, string Anrede, string strTitel, string strVorname, string strName, string strZusatz, string strStrasse, string strPLZ, string strOrt, string strLand,
      string strStellung, string strBetreff)
        {
            int nBetNr = GetBetNr(loginData);
            return RalmevoDBHelper.AddGesVertreter(_strConnectionString, nAkte, nGegnerNr, Anrede, strTitel, strVorname, strName, strZusatz, strStrasse, strPLZ, strOrt, strLand, strStellung, strBetreff);
        }

        /// <summary>
        /// Fügt eine Forderung in die Datenbank ein
        /// </summary>
        /// <param name="loginData"></param>
        /// <param name="nAkte"></param>
        /// <param name="strFText"></param>
        /// <param name="strRechnungsNr"></param>
        /// <param name="nFBetrag"></param>
        /// <param name="dtFDate"></param>
        /// <param name="fArt"></param>
        /// <param name="nFZins"></param>
        /// <param name="dtZinsBeginn"></param>
        /// <returns></returns>
        public int AddForderung(LoginDataProv loginData, int nAkte, string strFText, string strRechnungsNr, decimal nFBetrag, DateTime dtFDate,
          artForderung fArt, decimal nFZins, DateTime dtZinsBeginn)
        {
            int nBetNr = GetBetNr(loginData);
            return RalmevoDBHelper.AddForderung(_strConnectionString, nAkte, strFText, strRechnungsNr, nFBetrag, dtFDate, fArt, nFZins, dtZinsBeginn);
        }

        /// <summary>
        /// ruft eine Funktion mit Rückgabe eines String-Arrays auf.
        /// </summary>
        /// <param name="loginData">Informationen zur Anmeldung</param>
        /// <param name="strVerb"></param>
        /// <param name="strParams"></param>
        /// <returns></returns>
        public string[] CallFunction(LoginDataProv loginData, string strVerb, params string[] strParams)
        {
            if (strVerb == "GetMaintenanceMessage")
            {
                // Sonderfunktion: Diese Funktion darf OHNE Anmeldung aufgerufen werden.
                return ProviderFunctions.Instance.CallFunctionStr(strVerb, null, null, _logger);
            }
            LoginData logindata = new LoginData();
            logindata.Kanzlei = _strKanzlei;
            logindata.Database = _strDatabase;
            logindata.User = loginData.User;
            logindata.Password = loginData.Password;
            logindata.LoginType = loginData.LoginType;
            ProviderFunctions.GenericCallData callData = new ProviderFunctions.GenericCallData();
            callData.loginData = logindata;
            callData.BetNr = -1;
            callData.Provider = this;
            callData.ConnectionString = _strConnectionString;

            if (strVerb != "ActivateUserJson")
            {
                callData.BetNr = GetBetNr(loginData);
            }

            try
            {
                return ProviderFunctions.Instance.CallFunctionStr(strVerb, callData, strParams, _logger);
            }
            catch (System.Exception ex)
            {
                string strMsg = string.Format("{0}: Fehler beim Aufruf der String-Funktion {1}: {2}", loginData.User, strVerb, ex.ToString());
                Log(strMsg);
                throw new AdvoNetException(strMsg);
            }
        }

        public object[] CallFunction(LoginDataProv loginData, string strVerb, params object[] objParams)
        {
            
            int nBetNr = GetBetNr(loginData);
            LoginData logindata = new LoginData();
            logindata.Kanzlei = _strKanzlei;
            logindata.Database = _strDatabase;
            logindata.User = loginData.User;
            logindata.Password = loginData.Password;
            logindata.LoginType = loginData.LoginType;
            ProviderFunctions.GenericCallData callData = new ProviderFunctions.GenericCallData();
            callData.loginData = logindata;
            callData.BetNr = nBetNr;
            callData.Provider = this;
            callData.ConnectionString = _strConnectionString; // Zurzeit noch in den Providerfunktionen verwendet

            try
            {
                return ProviderFunctions.Instance.CallFunction(strVerb, callData, objParams, _logger);
            }
            catch (System.Exception ex)
            {
                string strMsg = string.Format("{0}: Fehler beim Aufruf der Funktion {1}: {2}", loginData.User, strVerb, ex.ToString());
                Log(strMsg);
                throw new AdvoNetException(strMsg);
            }
        }
        #endregion
    }
}
