/*
 * Publishes one RalmevoProvider per Kanzlei and database at each portal server (by .NET Remoting,
 * the URLs in Server), keeps what is published, and hands the providers' NewHistoryEntry on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using AdvoNetCommon;
using Velvitra.OnlineAkte.ClientServer;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    /// <summary>
    /// Singleton with a protected constructor. The server list and the export tables are changed
    /// only under _oLock. Server must be set before PublishDB, because the tables are created there
    /// and each loop runs over _arServer.Length.
    /// </summary>
    public class DataProvider
    {
        public enum PublishResult
        {
            Success,
            ErrorWrongPassword,
            Error
        }

        /// <summary>
        /// Key of the export tables, compared through KDComparer by the Kanzlei name and
        /// Database.Name only, so two DatabaseElement instances with the same name count as one
        /// export.
        /// </summary>
        public class KanzleinameDatabase
        {
            public string Kanzleiname { get; set; }
            public DatabaseElement Database { get; set; }
        }

        /// <summary>
        /// Gleich sind Kanzlei und Datenbank gleichen Namens, ohne Unterschied der Groß- und Kleinschreibung.
        /// </summary>
        private class KDEqualityComparer : IEqualityComparer<KanzleinameDatabase>
        {
            public bool Equals(KanzleinameDatabase x, KanzleinameDatabase y)
            {
                return StringComparer.OrdinalIgnoreCase.Equals(x.Kanzleiname, y.Kanzleiname)
                    && StringComparer.OrdinalIgnoreCase.Equals(x.Database.Name, y.Database.Name);
            }

            /// <summary>
            /// XOR of the two case-insensitive hashes, so pairs that Equals finds equal hash alike;
            /// "A"/"B" and "B"/"A" share a hash, but Equals still tells them apart.
            /// </summary>
            public int GetHashCode(KanzleinameDatabase kd)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(kd.Kanzleiname) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(kd.Database.Name);
            }
        }

        public static readonly IEqualityComparer<KanzleinameDatabase> KDComparer = new KDEqualityComparer();

        /// <summary>
        /// What one server holds for one database: the provider handed to it and the password used
        /// then, which UnpublishDB falls back to.
        /// </summary>
        private class Export
        {
            public RalmevoProvider Provider;
            public string Password;
        }

        private static DataProvider _instance = new DataProvider();
        public static DataProvider Instance { get { return _instance; } }

        private readonly object _oLock = new object();
        /// <summary>
        /// Index i here and index i in _exports belong to the same server; the Server setter
        /// replaces both together.
        /// </summary>
        private string[] _arServer = new string[0];
        /// <summary>
        /// Je Server die freigegebenen Datenbanken.
        /// </summary>
        private Dictionary<KanzleinameDatabase, Export>[] _exports = new Dictionary<KanzleinameDatabase, Export>[0];

        protected DataProvider() { }

        public LoggerManager LoggerManager { get; set; }

        public event EventHandler<RalmevoProvider.AddedToHistoryEventArgs> NewHistoryEntry;

        public string[] Server
        {
            get { return _arServer; }
            set
            {
                lock (_oLock)
                {
                    _arServer = value;
                    // One empty table per URL, so after a new server list no earlier export is
                    // known any more.
                    _exports = value.Select(s => new Dictionary<KanzleinameDatabase, Export>(KDComparer)).ToArray();
                }
            }
        }

        public ICollection<KanzleinameDatabase> GetKanzleiDBs(int nServer)
        {
            // Returns a copy of the keys taken under the lock, so the caller can iterate it while
            // other threads publish; nServer indexes the current Server array.
            lock (_oLock)
                return _exports[nServer].Keys.ToList();
        }

        private ILogger GetLogger(string strKanzlei, string strDatabase)
        {
            // Without a LoggerManager the logger is null, and Log then writes nothing.
            return LoggerManager == null ? null : LoggerManager.GetLogger(strKanzlei, strDatabase);
        }

        private static void Log(ILogger logger, string strMsg)
        {
            if (logger != null)
                logger.Log(strMsg, eLogLevel.information);
        }

        private static IOnlineAkteServer GetServer(string strUrl)
        {
            // GetObject only builds a remoting proxy for the URL, so an unreachable server
            // surfaces as the exception thrown by the later Publish or Unpublish call.
            return (IOnlineAkteServer)Activator.GetObject(typeof(IOnlineAkteServer), strUrl);
        }

        /// <summary>
        /// Gibt die Datenbank bei jedem Server frei, bei dem sie noch nicht freigegeben ist.
        /// </summary>
        public PublishResult PublishDB(string strKanzlei, string strPassword, DatabaseElement db)
        {
            // A repeated call with the same names finds the export at every server where an
            // earlier call succeeded, and tries only the rest.
            KanzleinameDatabase kd = new KanzleinameDatabase { Kanzleiname = strKanzlei, Database = db };
            PublishResult result = PublishResult.Success;
            ILogger logger = GetLogger(strKanzlei, db.Name);
            lock (_oLock)
            {
                for (int i = 0; i < _arServer.Length; ++i)
                {
                    // Already exported here, so the password given now is not sent to this server
                    // again.
                    if (_exports[i].ContainsKey(kd))
                        continue;
                    // A separate provider per server, each with its own history subscription and
                    // the path replacements of the configured database.
                    RalmevoProvider provider = new RalmevoProvider(strKanzlei, db.Name, db.ConnectionString, strPassword) { Logger = logger };
                    provider.NewHistoryEntry += Provider_NewHistoryEntry;
                    foreach (PathReplacementElement pr in db.PathReplacements.Values)
                        provider.AddPathReplacement(pr.Name, pr.Replace, pr.Standort);
                    try
                    {
                        // The export is recorded only after the server accepts it, so a server
                        // that failed is tried again on the next call.
                        GetServer(_arServer[i]).Publish(strKanzlei, strPassword, db.Name, provider);
                        _exports[i][kd] = new Export { Provider = provider, Password = strPassword };
                        Log(logger, "Freigegeben bei " + _arServer[i]);
                    }
                    catch (Exception ex)
                    {
                        // The rejected provider is taken off remoting, since no record keeps it.
                        RemotingServices.Disconnect(provider);
                        Log(logger, string.Format("Freigabe bei {0} fehlgeschlagen: {1}", _arServer[i], ex.Message));
                        AdvoNetException aex = ex as AdvoNetException;
                        // Wrong password outranks other errors, and Error never overwrites it.
                        // Example: server 0 fails with any other error (Error), then server 1 with
                        // ErrLogin gives ErrorWrongPassword; the reverse order gives the same.
                        if (aex != null && aex.Code == CsUtils.ErrLogin)
                            result = PublishResult.ErrorWrongPassword;
                        else if (result == PublishResult.Success)
                            result = PublishResult.Error;
                    }
                }
            }
            // Success also when there are no servers or every server already held the export.
            return result;
        }

        /// <summary>
        /// Nimmt die Freigabe bei allen Servern zurück; ohne Kennwort mit dem der Freigabe. false, wenn ein Server sie nicht löschen konnte.
        /// </summary>
        public bool UnpublishDB(string strKanzlei, string strPassword, DatabaseElement db)
        {
            KanzleinameDatabase kd = new KanzleinameDatabase { Kanzleiname = strKanzlei, Database = db };
            ILogger logger = GetLogger(strKanzlei, db.Name);
            bool bOk = true;
            lock (_oLock)
            {
                for (int i = 0; i < _arServer.Length; ++i)
                {
                    Export export;
                    if (!_exports[i].TryGetValue(kd, out export))
                        continue;
                    // The record is removed and the provider disconnected before the server is
                    // asked, so a failed Unpublish still forgets the export here and only sets bOk
                    // to false.
                    _exports[i].Remove(kd);
                    RemotingServices.Disconnect(export.Provider);
                    try
                    {
                        // Only null falls back to the stored password; an empty string is sent as
                        // it is.
                        GetServer(_arServer[i]).Unpublish(strKanzlei, strPassword ?? export.Password, db.Name);
                        Log(logger, "Freigabe aufgehoben bei " + _arServer[i]);
                    }
                    catch (Exception ex)
                    {
                        Log(logger, string.Format("Aufheben der Freigabe bei {0} fehlgeschlagen: {1}", _arServer[i], ex.Message));
                        bOk = false;
                    }
                }
            }
            return bOk;
        }

        /// <summary>
        /// Vergisst alle Freigaben, ohne die Server zu fragen (nach einem Verbindungsabbruch).
        /// </summary>
        public void ClearPublishedExports()
        {
            lock (_oLock)
            {
                // Disconnects every provider but keeps the server list and the empty tables, so
                // the next PublishDB publishes anew at every server.
                foreach (Dictionary<KanzleinameDatabase, Export> dict in _exports)
                {
                    foreach (Export export in dict.Values)
                        RemotingServices.Disconnect(export.Provider);
                    dict.Clear();
                }
            }
        }

        /// <summary>
        /// Schreibt den Eintrag in das Log jeder freigegebenen Datenbank.
        /// </summary>
        public void LogToPublished(string strEntry)
        {
            List<KanzleinameDatabase> l;
            lock (_oLock)
                l = _exports.SelectMany(d => d.Keys).Distinct(KDComparer).ToList();
            foreach (KanzleinameDatabase kd in l)
                Log(GetLogger(kd.Kanzleiname, kd.Database.Name), strEntry);
        }

        /// <summary>
        /// Ein Fehler des Empfängers (etwa die E-Mail zum Upload) kommt ins Log der Datenbank, nicht zum Portal.
        /// </summary>
        private void Provider_NewHistoryEntry(object sender, RalmevoProvider.AddedToHistoryEventArgs e)
        {
            // The local copy keeps the null check and the call on the same delegate even if a
            // handler is removed in between.
            EventHandler<RalmevoProvider.AddedToHistoryEventArgs> h = NewHistoryEntry;
            try
            {
                if (h != null)
                    h(sender, e);
            }
            catch (Exception ex)
            {
                // sender is the provider that PublishDB subscribed, and its Logger is the database
                // logger set there; if that is null, Log writes nothing.
                Log(((RalmevoProvider)sender).Logger, string.Format("Fehler bei der Benachrichtigung über den neuen Eintrag zu Akte {0}: {1}", e.AkteNr, ex.Message));
            }
        }
    }
}
