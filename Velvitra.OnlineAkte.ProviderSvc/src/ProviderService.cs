/*
 * Runs the OnlineAkte provider as a Windows service. A worker thread loads the provider
 * configuration, encrypts stored passwords, starts a TCP messaging server for remote configuration
 * commands, sets up Genuine Channels remoting and publishes each configured Kanzlei database
 * through the DataProvider singleton. A one-minute timer sends queued e-mails, either by interval
 * or at a daily time, and re-syncs the published databases with the configuration; after a hard
 * connection loss it rebuilds all exports instead. Remoting events move a small connection state
 * between Online, Offline and DeepOffline and can trigger republishing. Configuration changes and
 * publish or unpublish calls are mostly made under _oConfigLock, and stopping or shutting down
 * unpublishes the configured databases.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Velvitra.Ext.Utils;
using System.Resources;
using System.ComponentModel;
using System.Diagnostics;
using Velvitra.OnlineAkte.ProviderCommon;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Connection;
using Velvitra.Ext.Data;
using System.Text;
using System.Collections.Generic;
using System.Net.Mail;
using Velvitra.Ext.Net;
using System.Linq;
using System.Data.Common;
using System.Xml;

namespace Velvitra.OnlineAkte.ProviderSvc
{
    /// <summary>
    /// Service host that ties the configuration, the remote command server, the remoting connection
    /// state and the e-mail timer to the DataProvider that does the actual publishing.
    /// </summary>
    public class ProviderService : ServiceBase
    {
        /// <summary>
        /// Signalled by OnStop so that Worker leaves its WaitOne and runs its shutdown steps: stop
        /// listening, unpublish everything and log the end.
        /// </summary>
        private static ManualResetEvent _eventStop = new ManualResetEvent(false);
        /// <summary>
        /// Guards ProviderConfiguration and the publish state. Sync, unpublish, the command handler
        /// and ReestablishExports take it. Monitor locks are re-entrant, so Sync can be called from
        /// code that already holds it.
        /// </summary>
        object _oConfigLock = new object();
        /// <summary>
        /// Serialises timerOneMinute_Callback. A System.Threading.Timer can start a new callback
        /// while the previous one is still running, for example during a slow mail send.
        /// </summary>
        object _oTimerLock = new object();
        Dictionary<string, FileLogger> _loggers = new Dictionary<string, FileLogger>();
        /// <summary>
        /// Status record passed to ServiceHelper.SetServiceStatus in OnStart. Only CurrentState is
        /// changed here.
        /// </summary>
        private ServiceStatus _serviceStatus;
        /// <summary>
        /// Set only by OnStart. Worker treats null as "run outside the service" and shows a message
        /// box instead of waiting on _eventStop.
        /// </summary>
        private Thread _workerThread;
        /// <summary>
        /// Fires ten seconds after construction and then every sixty seconds. Its callback does
        /// nothing until Worker has set DataProvider.LoggerManager.
        /// </summary>
        private System.Threading.Timer _timerOneMinute;
        /// <summary>
        /// Name of the app setting that holds the e-mail interval in timer ticks (minutes). The
        /// timer and changeSetting use it, and setting one of this key and _strEMailTime through
        /// changeSetting clears the other.
        /// </summary>
        private const string _strEMailInterval = "EMailInterval";
        /// <summary>
        /// Name of the app setting that holds the daily send time. The timer uses it only when no
        /// positive interval is set.
        /// </summary>
        private const string _strEMailTime = "EMailTime";
        /// <summary>
        /// Names of Kanzleien whose last PublishDB answered ErrorWrongPassword. Sync skips them, so
        /// a wrong password is not retried every minute. Unpublishing or changing a Kanzlei setting
        /// removes the name, which allows a new attempt.
        /// </summary>
        private HashSet<string> providersWrongPassword = new HashSet<string>();
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Receives remote configuration commands; its NewMessage event is handled by
        /// tcpMessagingServer_NewMessage. InitializeComponent sets port 44582, and Worker
        /// overwrites it with the RemotePort setting.
        /// </summary>
        private Velvitra.Ext.Net.TcpMessagingServer tcpMessagingServer;

        /// <summary>
        /// Remoting connection state kept by the Genuine Channels event handler. Unknown is the
        /// default until the first event. Offline means reconnecting after an error, and
        /// DeepOffline means closed by an error other than a server restart.
        /// </summary>
        private enum ConnectionState
        {
            Unknown, Online, Offline, DeepOffline
        }

        /// <summary>
        /// Read by the timer (DeepOffline rebuilds exports), by the event handler (Offline triggers
        /// republish) and by the isonline command.
        /// </summary>
        private ConnectionState _connState;
        /// <summary>
        /// Timer ticks counted since the last interval-based mail send. The counter is reset to
        /// zero when the count reaches the configured interval.
        /// </summary>
        private int _nEMailIntervalCount;

        /// <summary>
        /// Components and their event wiring come first, then the timer is created. The timer's
        /// first tick at ten seconds normally comes before Worker has set LoggerManager, so the
        /// callback returns early until startup has finished.
        /// </summary>
        public ProviderService()
        {
            InitializeComponent();
            _timerOneMinute = new
                System.Threading.Timer(this.timerOneMinute_Callback, null,
                                        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// Writes a line to the DataProvider's published log. The remoting event handler uses it,
        /// so connection events go to the same log as publishing.
        /// </summary>
        private static void LogToPublished(string strEntry)
        {
            DataProvider.Instance.LogToPublished(strEntry);
        }

        private void Log(string strEntry)
        {
            Log(strEntry, EventLogEntryType.Information);
        }

        private void Log(string strEntry, EventLogEntryType evtType)
        {
            Program.Log(strEntry, evtType);
        }

        private void GoOnline()
        {
            _connState = ConnectionState.Online;
        }

        private void GoOffline()
        {
            _connState = ConnectionState.Offline;
        }

        /// <summary>
        /// Ends in DeepOffline, the state in which the timer calls ReestablishExports instead of a
        /// plain sync.
        /// </summary>
        private void GoDeepOffline()
        {
            GoOffline();
            _connState = ConnectionState.DeepOffline;
        }

        /// <summary>
        /// Replaces the SMTP password and each Kanzlei password that lacks the encryption prefix
        /// with prefix plus encrypted text. The prefix marks a value as done, so repeated calls
        /// leave encrypted values unchanged. Pass bSave false when the caller saves the
        /// configuration itself right afterwards, as the addKanzlei and changeKanzleiSetting
        /// commands do.
        /// </summary>
        private void EncryptPasswords(bool bSave)
        {
            string strKey = "EMailSmtpPassword";
            ProviderConfiguration pc = ProviderConfiguration.Instance;
            bool bDirty = false;
            string strPassword = pc.GetAppSetting(strKey);
            if (!string.IsNullOrEmpty(strPassword))
            {
                // A value that already starts with the prefix is taken as encrypted; encrypting it
                // again would make DecryptPassword return ciphertext.
                if (!strPassword.StartsWith(Utils.EncryptePasswordPrefix))
                {
                    strPassword = Utils.EncryptePasswordPrefix + Utils.EncryptPassword(strPassword, true);
                    pc.SetAppSetting(strKey, strPassword);
                    bDirty = true;
                }
            }

            // Kanzlei passwords are changed in place on the configuration elements. They reach
            // disk only through Save, here or in the caller.
            foreach (KanzleiElement kz in pc.Kanzleien.Values)
            {
                if (!kz.Password.StartsWith(Utils.EncryptePasswordPrefix))
                {
                    kz.Password = Utils.EncryptePasswordPrefix + Utils.EncryptPassword(kz.Password, true);
                    bDirty = true;
                }
            }
            // Saves only when something was actually encrypted and the caller asked for it. An
            // unchanged configuration is not rewritten.
            if (bDirty && bSave)
            {
                pc.Save();
            }
        }

        /// <summary>
        /// Reverses EncryptPasswords: a value with the prefix has the prefix stripped and the rest
        /// decrypted, and a value without it is returned as is. So both stored forms work. Example:
        /// prefix + X gives Utils.DecryptPassword(X, true), while "abc" gives "abc". A null
        /// argument throws on StartsWith.
        /// </summary>
        internal static string DecryptPassword(string strPassword)
        {
            if (!strPassword.StartsWith(Utils.EncryptePasswordPrefix))
            {
                return strPassword;
            }
            return Utils.DecryptPassword(strPassword.Substring(Utils.EncryptePasswordPrefix.Length), true);
        }

        /// <summary>
        /// Reports START_PENDING, starts the worker thread if needed, then reports RUNNING at once.
        /// The real startup runs on the worker thread, so the service counts as running before the
        /// configuration is loaded.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            IntPtr serviceHandle = this.ServiceHandle;
            _serviceStatus.CurrentState = State.SERVICE_START_PENDING;
            ServiceHelper.SetServiceStatus(serviceHandle, _serviceStatus);

            // A new thread is created only when none exists or the old one has stopped or never
            // started, so a second OnStart does not run two Workers.
            if (_workerThread == null ||
                (_workerThread.ThreadState & System.Threading.ThreadState.Stopped) != 0 ||
                (_workerThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0)
            {
                _workerThread = new Thread(new ThreadStart(Worker));
                _workerThread.Start();
            }

            _serviceStatus.CurrentState = State.SERVICE_RUNNING;
            ServiceHelper.SetServiceStatus(serviceHandle, _serviceStatus);
        }

        /// <summary>
        /// Stops in three steps: signal _eventStop so Worker can unpublish and log, allow it one
        /// second, then abort the thread. If the one second is not enough, Worker ends in its
        /// ThreadAbortException handler.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // Asks the service control manager for one extra second, which covers the Sleep
                // below.
                RequestAdditionalTime(1000);
            }
            catch (NotImplementedException)
            {
                // Mono's ServiceBase has no service control manager to ask for more time
            }
            // Only a live worker is signalled and aborted. If the worker has already ended, for
            // example after a configuration error, nothing is left to stop.
            if (_workerThread != null && _workerThread.IsAlive)
            {
                _eventStop.Set();
                Thread.Sleep(1000);
                _workerThread.Abort();
            }
            ExitCode = 0;
        }

        /// <summary>
        /// On system shutdown all configured databases are unpublished before the base handler
        /// runs. Errors are swallowed because nothing can be reported at this point.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                UnpublishAll();
            }
            catch
            {
                // unable to do anything!!
            }
            finally
            {
                base.OnShutdown();
            }
        }

        /// <summary>
        /// Refuses a suspend query while any database is published on any server; all other power
        /// events go to the base class. Example: two servers with one and zero published databases
        /// give a count of 1, so false is returned and suspend is denied.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus != PowerBroadcastStatus.QuerySuspend)
            {
                return base.OnPowerEvent(powerStatus);
            }
            int nCount = 0;
            for (int i = 0; i < DataProvider.Instance.Server.Length; ++i)
            {
                nCount += DataProvider.Instance.GetKanzleiDBs(i).Count;
            }
            return nCount == 0; // only if no database is published, we allow hibernation
        }

        /// <summary>
        /// Makes the published databases on each DataProvider server match the configuration. It
        /// builds the configured set of Kanzlei plus database with the decrypted password,
        /// unpublishes published entries that are no longer configured, and publishes configured
        /// entries that are not yet published, unless their Kanzlei is in providersWrongPassword.
        /// The timer, loadConfig, ReestablishExports and Worker call it.
        /// </summary>
        private void SyncPublishedDbsWithSettings()
        {
            lock (_oConfigLock)
            {
                for (int i = 0; i < DataProvider.Instance.Server.Length; ++i)
                {
                    // Desired state from the configuration, compared with DataProvider.KDComparer.
                    // Dictionary.Add throws if two configuration entries give equal keys under
                    // that comparer.
                    Dictionary<DataProvider.KanzleinameDatabase, string> freigaben
                        = new Dictionary<DataProvider.KanzleinameDatabase, string>(20, DataProvider.KDComparer);
                    foreach (KanzleiElement kz in ProviderConfiguration.Instance.Kanzleien)
                    {
                        foreach (DatabaseElement db in kz.Databases.Values)
                        {
                            DataProvider.KanzleinameDatabase kd =
                                new DataProvider.KanzleinameDatabase { Kanzleiname = kz.Name, Database = db };
                            freigaben.Add(kd, DecryptPassword(kz.Password));
                        }
                    }

                    // Despite its name, toPublish collects everything that is currently published
                    // on server i; the publish loop skips those. toUnpublish is the subset that is
                    // no longer configured.
                    HashSet<DataProvider.KanzleinameDatabase> toUnpublish
                        = new HashSet<DataProvider.KanzleinameDatabase>(DataProvider.KDComparer);
                    HashSet<DataProvider.KanzleinameDatabase> toPublish
                        = new HashSet<DataProvider.KanzleinameDatabase>(DataProvider.KDComparer);

                    foreach (DataProvider.KanzleinameDatabase kd in DataProvider.Instance.GetKanzleiDBs(i))
                    {
                        toPublish.Add(kd);
                        if (!freigaben.ContainsKey(kd))
                        {
                            toUnpublish.Add(kd);
                        }
                    }

                    // Unpublishing passes a null password, so entries whose Kanzlei was removed
                    // from the configuration can still be unpublished.
                    foreach (DataProvider.KanzleinameDatabase kd in toUnpublish)
                    {
                        DataProvider.Instance.UnpublishDB(kd.Kanzleiname, null, kd.Database);
                        // Dropping the Kanzlei from the wrong-password set lets it be tried again
                        // if it is configured again later.
                        providersWrongPassword.Remove(kd.Kanzleiname);
                    }

                    foreach (KeyValuePair<DataProvider.KanzleinameDatabase, string> kvp in freigaben)
                    {
                        if (toPublish.Contains(kvp.Key))
                        {
                            // skip, since already published...
                            continue;
                        }

                        // A Kanzlei marked with a wrong password is skipped for all its databases
                        // until a setting change or unpublish clears the mark.
                        if (providersWrongPassword.Contains(kvp.Key.Kanzleiname))
                        {
                            // skip, since wrong password is existing
                            continue;
                        }

                        // Only ErrorWrongPassword marks the Kanzlei. Other failures are retried on
                        // the next sync, which the timer runs each minute.
                        if (DataProvider.Instance.PublishDB(kvp.Key.Kanzleiname, DecryptPassword(kvp.Value), kvp.Key.Database) == DataProvider.PublishResult.ErrorWrongPassword)
                        {
                            providersWrongPassword.Add(kvp.Key.Kanzleiname);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Unpublishes every configured database with its Kanzlei's decrypted password. Databases
        /// that are published but no longer in the configuration are not touched here. Used on
        /// shutdown, at the end of Worker and by the republish command.
        /// </summary>
        private void UnpublishAll()
        {
            lock (_oConfigLock)
            {
                foreach (KanzleiElement kz in ProviderConfiguration.Instance.Kanzleien)
                {
                    foreach (DatabaseElement db in kz.Databases.Values)
                    {
                        DataProvider.Instance.UnpublishDB(kz.Name, DecryptPassword(kz.Password), db);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole service life on one thread. It loads and checks the configuration,
        /// encrypts passwords, applies the connection cache flag, starts the command listener on
        /// RemotePort, sets up remoting, configures the DataProvider servers and history event, and
        /// publishes. Then it waits for the stop signal, or for a message box when not started by
        /// OnStart, and tears down in reverse. Every exception ends the worker with a log entry;
        /// the service process itself keeps running.
        /// </summary>
        internal void Worker()
        {
            try
            {
                Log("Onlineakte Provider wurde gestartet");
                try
                {
                    // The configuration must be loaded before anything else reads app settings; a
                    // missing configuration ends the worker here.
                    ProviderConfiguration.Instance.Load();

                    if (!ProviderConfiguration.Instance.HasConfig())
                    {
                        Log("Die Konfiguration konnte nicht gelesen werden. Onlineakte Provider wird beendet.", EventLogEntryType.Error);
                        return;
                    }

                    // Passwords are encrypted and saved once at startup, so plain-text passwords
                    // in the file are replaced before the service runs further.
                    EncryptPasswords(true);

                    // Writes straight into the static Config.UseNonCachedDbConn with a default of
                    // "true". If the setting cannot be parsed, TryParse writes false.
                    bool.TryParse(ProviderConfiguration.Instance.GetAppSetting("UseNonChachedDbConn", "true"), out Velvitra.Ext.Data.Config.UseNonCachedDbConn);

                    // Convert.ToInt32 returns 0 for a null string, so a missing RemotePort setting
                    // gives port 0, while a non-numeric value throws and lands in the general
                    // catch.
                    tcpMessagingServer.Port = Convert.ToInt32(ProviderConfiguration.Instance.GetAppSetting("RemotePort"));
                    tcpMessagingServer.StartListen();
                    // Registers GenuineGlobalEventProvider_GenuineChannelsGlobalEvent for
                    // connection events, so the connection state starts changing from here on.
                    Statics.InitRemoting("OnlineAkteGTCP",
                                         "OnlineAkte",
                                         "{7A31F5FA-BF94-48ed-ACF9-CA1B93A021F2}",
                                         "{69131839-0A26-4cd8-A5C8-6A961429986E}",
                                         GenuineGlobalEventProvider_GenuineChannelsGlobalEvent);

                    DataProvider onlineAkte = DataProvider.Instance;
                    // Setting LoggerManager is what enables the timer callback, which returns
                    // early while it is null.
                    onlineAkte.LoggerManager = LoggerManager.Instance;
                    // Server addresses are the values of all app settings whose key starts with
                    // "LorroRenServer", ordered by key string; the array index is the server index
                    // used by Sync and GetKanzleiDBs. Example: keys LorroRenServer1 and
                    // LorroRenServer2 give indexes 0 and 1. Ordering is by string, so
                    // LorroRenServer10 would come before LorroRenServer2.
                    onlineAkte.Server = ProviderConfiguration.Instance.AppSettings.Settings.Cast<KeyValueConfigurationElement>()
                        .Where(s => s.Key.StartsWith("LorroRenServer"))
                        .OrderBy(s => s.Key)
                        .Select(s => s.Value).ToArray();

                    // Subscribed before the first publish, so uploads on the databases published
                    // just below already raise notification mails.
                    onlineAkte.NewHistoryEntry += onlineAkte_NewHistoryEntry;
                    SyncPublishedDbsWithSettings();

                    // _workerThread is null only when Worker is called directly instead of from
                    // OnStart. The message box then keeps the provider running until it is closed.
                    if (_workerThread == null)
                    {
                        System.Windows.Forms.MessageBox.Show("Zum Beenden Knopf drücken", "ProviderService läuft");
                    }
                    else
                    {
                        _eventStop.WaitOne();
                    }

                    // Shutdown order: stop taking commands, release the listener, then unpublish,
                    // so no command can publish again while unpublishing runs.
                    tcpMessagingServer.StopListen();
                    tcpMessagingServer.Dispose();
                    UnpublishAll();
                    Log("Onlineakte Provider wurde beendet");
                }
                catch (ThreadAbortException)
                {
                    // OnStop aborts the thread if Worker has not finished its shutdown within one
                    // second; the abort ends up here.
                    Log("Onlineakte Provider wurde abgebrochen", EventLogEntryType.Warning);
                }
                catch (SocketException e)
                {
                    Log("SocketException: " + e.Message, EventLogEntryType.Error);
                }
                catch (RemotingException e)
                {
                    Log("RemotingException: " + e.Message, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    Log("Exception: " + e.ToString(), EventLogEntryType.Error);
                }
            }
            catch (ConfigurationErrorsException e)
            {
                // The outer handler adds the inner exception's message on its own line, since
                // configuration errors often carry the cause there.
                StringBuilder sb = new StringBuilder(e.Message);
                if (e.InnerException != null)
                {
                    sb.AppendLine(e.InnerException.Message);
                }
                Log(sb.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Sends a notification mail when something is added to a published database's history. The
        /// mail goes to the Kanzlei's EMailForUpload address and names either the uploaded file or
        /// a new message. Nothing is sent if the sender is not a RalmevoProvider, its Kanzlei is
        /// not configured, or no upload address is set.
        /// </summary>
        void onlineAkte_NewHistoryEntry(object sender, RalmevoProvider.AddedToHistoryEventArgs e)
        {
            RalmevoProvider provider = sender as RalmevoProvider;
            IKanzleiData kz = null;
            string strAddress = null;
            if (provider != null && ProviderConfiguration.Instance.Kanzleien.ContainsKey(provider.Kanzlei))
            {
                kz = ProviderConfiguration.Instance.Kanzleien[provider.Kanzlei];
                strAddress = kz.EMailForUpload;
            }
            // The return covers all three cases, so provider is not null below.
            if (kz == null || string.IsNullOrEmpty(strAddress)) return;
            EMail email = new EMail();
            email.Kanzlei = kz;
            email.Address = strAddress;
            email.Database = provider.Database;

            string body, subject;
            // A non-empty File means a file upload; otherwise the entry is a message. Only the
            // file name, without directory, goes into the text.
            if (!String.IsNullOrEmpty(e.File))
            {
                subject = string.Format("Datei-Upload in onlineakte für Kanzlei {0}",
                        provider.Kanzlei);
                body = string.Format(
                          "Benutzer {0} hat die Datei {1} am {2} um {3} in der Akte {4} {5} in die Datenbank {6} hochgeladen.",
                          e.User,
                          Path.GetFileName(e.File),
                          e.Angelegt.ToString("dd.MM.yyyy"), e.Angelegt.ToString("HH:mm:ss"),
                          e.Az,
                          e.Rubrum,
                          provider.Database
                          );
            }
            else
            {
                subject = string.Format("Neue Mitteilung in onlineakte für Kanzlei {0}",
                        provider.Kanzlei);
                body = string.Format(
                         "Benutzer {0} hat eine Mitteilung am {1} um {2} in der Akte {3} {4} in die Datenbank {5} hochgeladen.",
                         e.User,
                         e.Angelegt.ToString("dd.MM.yyyy"), e.Angelegt.ToString("HH:mm:ss"),
                         e.Az,
                         e.Rubrum,
                         provider.Database
                         );
            }
            // EMailSender.Instance.SendAndFormatEMail receives the finished subject and body; the
            // timer and the sendMails command call SendMails separately.
            EMailSender.Instance.SendAndFormatEMail(email, subject, body);
        }

        /// <summary>
        /// Runs once a minute, after Worker has set LoggerManager. It decides whether to send
        /// queued mails, in interval mode when EMailInterval is positive and in daily-time mode
        /// otherwise, and then keeps the exports up to date: DeepOffline rebuilds them, any other
        /// state runs a normal sync. _oTimerLock keeps two ticks from overlapping.
        /// </summary>
        private void timerOneMinute_Callback(Object objectState)
        {
            if (DataProvider.Instance.LoggerManager == null)
            {
                return;
            }
            lock (_oTimerLock)
            {
                int nEMailInterval = 0;
                {
                    string s = ProviderConfiguration.Instance.GetAppSetting(_strEMailInterval);
                    if (!string.IsNullOrEmpty(s))
                    {
                        try
                        {
                            nEMailInterval = Convert.ToInt32(s);
                            // Positive intervals under 30 are raised to 30 minutes. Zero, negative
                            // or unparsable values leave nEMailInterval at 0 or below, which
                            // selects daily-time mode. Example: "10" becomes 30, "45" stays 45,
                            // "abc" becomes 0.
                            if (nEMailInterval < 30 && nEMailInterval > 0)
                            {
                                nEMailInterval = 30;
                            }
                        }
                        catch (FormatException)
                        {
                            // do nothing, leave value as is
                        }
                        catch (OverflowException)
                        {
                            // do nothing, leave value as is
                        }
                    }
                }

                if (nEMailInterval > 0)
                {
                    // Each tick counts one minute. Example: interval 45 sends on the 45th tick,
                    // then the count starts again from zero. The counter survives changes to the
                    // interval, so a lowered interval can send on the next tick.
                    if (++_nEMailIntervalCount >= nEMailInterval)
                    {
                        _nEMailIntervalCount = 0;
                        EMailSender.Instance.SendMails();
                    }
                }
                else
                {
                    // Daily-time mode. EMailLastSent holds the last send time in XML format and is
                    // only read here.
                    string s = ProviderConfiguration.Instance.GetAppSetting(_strEMailTime);
                    string sLast = ProviderConfiguration.Instance.GetAppSetting("EMailLastSent");
                    if (!string.IsNullOrEmpty(s))
                    {
                        try
                        {
                            // A time-only string parses to today at that time. Mails go out once
                            // the current time has passed it and the last send was more than
                            // thirty minutes before it. Example: EMailTime 18:00 and last sent
                            // yesterday at 18:00 give a 24-hour gap, so mails are sent after 18:00
                            // today. If EMailLastSent is empty, d stays MinValue and the gap
                            // condition always holds.
                            DateTime dThen = DateTime.Parse(s);
                            DateTime d = DateTime.MinValue;
                            if (!string.IsNullOrEmpty(sLast))
                            {
                                d = XmlConvert.ToDateTime(sLast, XmlDateTimeSerializationMode.Local);
                            }
                            // at least half an hour since last sent...
                            if (DateTime.Now >= dThen && dThen - d > TimeSpan.FromMinutes(30))
                            {
                                EMailSender.Instance.SendMails();
                            }
                        }
                        catch (FormatException)
                        {
                            // do nothing, leave value as is
                        }
                    }
                }
                // DeepOffline needs the exports cleared and rebuilt, because a plain sync would
                // still see them as published.
                if (_connState == ConnectionState.DeepOffline)
                {
                    ReestablishExports();
                }
                else
                {
                    SyncPublishedDbsWithSettings();
                }
            }
        }

        /// <summary>
        /// Clears the DataProvider's record of published exports and runs a sync, so every
        /// configured database is published again. The lock is released between the two steps; Sync
        /// takes it itself.
        /// </summary>
        private void ReestablishExports()
        {
            lock (_oConfigLock)
            {
                DataProvider.Instance.ClearPublishedExports();
            }
            SyncPublishedDbsWithSettings();
        }

        /// <summary>
        /// Logs Genuine Channels connection events to the published log and updates the connection
        /// state. When a connection comes back, or a server restart is seen, while the state is
        /// Offline, it appends a note and rebuilds the exports. GTcpConnectionAccepted produces an
        /// empty text and is not logged.
        /// </summary>
        void GenuineGlobalEventProvider_GenuineChannelsGlobalEvent(object sender, GenuineEventArgs e)
        {
            bool bRepublish = false;
            StringBuilder sb = new StringBuilder(1024);
            bool bPrefix = true;
            string strPrefix = string.Empty;
            switch (e.EventType)
            {
                case GenuineEventType.GeneralNewSessionDetected:
                    strPrefix = "Neue Sitzung mit";
                    break;
                case GenuineEventType.GeneralConnectionEstablished:
                    strPrefix = "Verbindung hergestellt mit";
                    // Only Offline triggers republishing here. Unknown or DeepOffline just become
                    // Online, and a DeepOffline state is handled by the timer while it lasts.
                    if (_connState == ConnectionState.Offline)
                    {
                        bRepublish = true;
                    }
                    GoOnline();
                    break;
                case GenuineEventType.GeneralConnectionClosed:
                    strPrefix = "Verbindung beendet mit";
                    // A close with an exception moves to DeepOffline, except when the exception's
                    // exact type is ServerHasBeenRestarted. Subclasses of that type do not match,
                    // and a close without an exception leaves the state unchanged.
                    if (e.SourceException != null && typeof(Belikov.GenuineChannels.GenuineExceptions.ServerHasBeenRestarted) != e.SourceException.GetType())
                    {
                        GoDeepOffline();
                    }
                    break;
                case GenuineEventType.GeneralConnectionReestablishing:
                    strPrefix = "Neue Verbindungsaufnahme mit";
                    // Reconnecting only counts as Offline when an error caused it.
                    if (e.SourceException != null)
                    {
                        GoOffline();
                    }
                    break;
                case GenuineEventType.GeneralServerRestartDetected:
                    strPrefix = "Der Server wurde neu gestartet.";
                    // A detected server restart republishes only from Offline and does not change
                    // the state.
                    if (_connState == ConnectionState.Offline)
                    {
                        bRepublish = true;
                    }
                    break;
                // Accepted TCP connections leave the text empty, so the sb.Length check below
                // skips logging them.
                case GenuineEventType.GTcpConnectionAccepted:
                    strPrefix = string.Empty;
                    bPrefix = false;
                    break;
                default:
                    strPrefix = "*** " + e.EventType.ToString();
                    break;
            }

            sb.Append(strPrefix);

            if (bPrefix)
            {
                if (e.HostInformation != null)
                {
                    sb.Append(" Host ").Append(e.HostInformation.Url);
                }
                if (e.SourceException != null)
                {
                    sb.Append(" Ausnahme ").Append(e.SourceException.Message);
                }

                if (e.AdditionalInfo is ConnectionAcceptedCancellableEventParameter)
                {
                    ConnectionAcceptedCancellableEventParameter capr =
                        (ConnectionAcceptedCancellableEventParameter)e.AdditionalInfo;
                    sb.Append(" Verbindung wurde akzeptiert von ").Append(capr.IPEndPoint.ToString());
                }
            }
            // Nothing is logged for an empty text, but the republish below still runs.
            if (sb.Length > 0)
            {
                if (bRepublish)
                {
                    sb.Append(" Freigaben werden erneuert.");
                }
                LogToPublished(sb.ToString());
            }
            // Republishing comes after the log entry, so the log shows the cause before the
            // publish messages that follow.
            if (bRepublish)
            {
                ReestablishExports();
            }
        }

        /// <summary>
        /// Looks up a Kanzlei by name. An empty name is accepted only when exactly one Kanzlei is
        /// configured, and that one is returned. Example: with only "A" configured, both "" and "A"
        /// return A; with "A" and "B", "" returns null. An empty collection or an unknown name
        /// gives null.
        /// </summary>
        private static KanzleiElement GetKanzlei(KanzleiDictionary colKanzleien, string strName)
        {
            if (colKanzleien.Count == 0)
            {
                return null;
            }
            if (string.IsNullOrEmpty(strName))
            {
                if (colKanzleien.Count == 1)
                {
                    System.Collections.IEnumerator ienum = colKanzleien.GetEnumerator();
                    ienum.MoveNext();
                    return (KanzleiElement)ienum.Current; // list of kanzleien contains single kanzlei, so we take it!
                }
                return null;
            }
            if (colKanzleien.ContainsKey(strName))
            {
                return colKanzleien[strName];
            }
            return null;
        }

        /// <summary>
        /// Resolves the Kanzlei, and the database too when strDb is not empty, under the config
        /// lock. It returns an error message on failure and null on success. With an empty strDb,
        /// db stays null, so callers that need a database must pass one.
        /// </summary>
        private Message CheckKanzleiAndDatabase(String strKanzlei, String strDb, out KanzleiElement kanzlei,
                                              out DatabaseElement db)
        {
            kanzlei = null;
            db = null;
            lock (_oConfigLock)
            {
                kanzlei = GetKanzlei(ProviderConfiguration.Instance.Kanzleien, strKanzlei);
                if (null == kanzlei)
                {
                    return Message.CreateErrorMsg("unbekannte Kanzlei");
                }
                if (!string.IsNullOrEmpty(strDb))
                {
                    if (!kanzlei.Databases.ContainsKey(strDb))
                    {
                        return Message.CreateErrorMsg("unbekannte Datenbank");
                    }
                    db = kanzlei.Databases[strDb];
                }
            }
            return null;
        }

        /// <summary>
        /// Handles one remote configuration command. Each case checks the parameter count, works
        /// under the config lock where it touches the configuration, and sets msgAns to an answer
        /// or an error. A case that leaves msgAns null is answered with success. Any exception
        /// becomes an "Ausnahmefehler" error answer. A RemotePort change is applied only after the
        /// answer has been sent.
        /// </summary>
        private void tcpMessagingServer_NewMessage(object sender, MessageEventArgs e)
        {
            Message msgAns = null;

            string strParameter = string.Empty;
            string strName = string.Empty;
            string strValue = string.Empty;
            string strKanzlei = string.Empty;
            string strDb = string.Empty;
            KanzleiElement kanzlei = null;
            DatabaseElement db = null;
            int newPort = 0;

            StringBuilder sbLog = new StringBuilder(256);
            sbLog.Append("RemoteConfig ").Append(e.Received.Cmd).Append(" (");
            for (int i = 0; i < e.Received.Parameters.Count; ++i)
            {
                if (i > 0)
                {
                    sbLog.Append(", ");
                }
                sbLog.Append(e.Received.Parameters[i]);
            }
            sbLog.AppendLine(")");
            try
            {
                switch (e.Received.Cmd)
                {
                    case "getSetting":
                        {
                            if (e.Received.Parameters.Count < 1)
                            {
                                msgAns = Message.CreateErrorMsg("fehlender Parameter");
                                break;
                            }
                            strParameter = e.Received.Parameters[0];
                            lock (_oConfigLock)
                            {
                                msgAns = new Message("ok", ProviderConfiguration.Instance.GetAppSetting(strParameter));
                            }
                        }
                        break;
                    // The configuration is saved only if the setting existed and was removed.
                    // Without an explicit answer, the reply is success either way.
                    case "remSetting":
                        {
                            if (e.Received.Parameters.Count < 1)
                            {
                                msgAns = Message.CreateErrorMsg("fehlender Parameter");
                                break;
                            }
                            lock (_oConfigLock)
                            {
                                if (ProviderConfiguration.Instance.RemoveAppSetting(e.Received.Parameters[0]))
                                {
                                    ProviderConfiguration.Instance.Save();
                                }
                            }
                        }
                        break;
                    case "changeSetting":
                        {
                            if (e.Received.Parameters.Count < 2)
                            {
                                msgAns = Message.CreateErrorMsg("fehlende Parameter");
                                break;
                            }
                            strParameter = e.Received.Parameters[0];
                            strName = e.Received.Parameters[1];
                            lock (_oConfigLock)
                            {
                                // Settings with special rules are checked and normalised before
                                // storing; all other keys are stored as given.
                                switch (strParameter)
                                {
                                    case "RemotePort":
                                        {
                                            try
                                            {
                                                // newPort is set before the value is stored. A
                                                // non-numeric port leaves newPort at 0, so no
                                                // listener restart happens after an error.
                                                newPort = Convert.ToInt32(strName);
                                                ProviderConfiguration.Instance.SetAppSetting(strParameter, newPort.ToString());
                                            }
                                            catch (FormatException exf)
                                            {
                                                msgAns = Message.CreateErrorMsg(exf.Message);
                                            }
                                            catch (OverflowException exo)
                                            {
                                                msgAns = Message.CreateErrorMsg(exo.Message);
                                            }
                                            break;
                                        }
                                    case _strEMailInterval:
                                        if (string.IsNullOrEmpty(strName))
                                        {
                                            ProviderConfiguration.Instance.SetAppSetting(strParameter, string.Empty);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                int n = Convert.ToInt32(strName);
                                                // Every numeric value below 30 is stored as 30,
                                                // including 0 and negatives. To switch interval mode
                                                // off, send an empty value instead.
                                                if (n < 30)
                                                {
                                                    n = 30;
                                                }
                                                ProviderConfiguration.Instance.SetAppSetting(strParameter, n.ToString());
                                                // Setting an interval clears the daily time, so only
                                                // one mail mode is configured at a time.
                                                ProviderConfiguration.Instance.SetAppSetting(_strEMailTime, string.Empty);
                                            }
                                            catch (FormatException exf)
                                            {
                                                msgAns = Message.CreateErrorMsg(exf.Message);
                                            }
                                            catch (OverflowException exo)
                                            {
                                                msgAns = Message.CreateErrorMsg(exo.Message);
                                            }
                                        }
                                        break;
                                    case _strEMailTime:
                                        if (!string.IsNullOrEmpty(strName))
                                        {
                                            try
                                            {
                                                // Parsed with the current culture and stored as
                                                // ToLongTimeString, so only the time of day is kept;
                                                // the timer later parses it as today at that time.
                                                // Setting a time clears the interval.
                                                DateTime d = DateTime.Parse(strName, System.Globalization.CultureInfo.CurrentCulture);
                                                string s = d.ToLongTimeString();
                                                ProviderConfiguration.Instance.SetAppSetting(strParameter, s);
                                                ProviderConfiguration.Instance.SetAppSetting(_strEMailInterval, string.Empty);
                                            }
                                            catch (FormatException exf)
                                            {
                                                msgAns = Message.CreateErrorMsg(exf.Message);
                                            }
                                        }
                                        else
                                        {
                                            ProviderConfiguration.Instance.SetAppSetting(strParameter, string.Empty);
                                        }
                                        break;
                                    default:
                                        {
                                            ProviderConfiguration.Instance.SetAppSetting(strParameter, strName);
                                            break;
                                        }
                                }
                                // The configuration is saved only when no error answer was
                                // produced, so a rejected value does not persist other changes.
                                if (null == msgAns)
                                {
                                    ProviderConfiguration.Instance.Save();
                                }
                            }
                        }
                        break;
                    case "listSettings":
                        {
                            strParameter = string.Empty;
                            if (e.Received.Parameters.Count > 0)
                            {
                                strParameter = e.Received.Parameters[0];
                            }
                            // An empty filter is passed when no parameter is given. The answer
                            // lists the names returned by GetAppSettingNames as parameters.
                            IEnumerable<string> config = ProviderConfiguration.Instance.GetAppSettingNames(strParameter);
                            msgAns = new Message("ok");
                            foreach (string ss in config)
                            {
                                msgAns.AddParameter(ss);
                            }
                        }
                        break;
                    case "getKanzleien":
                        {
                            string[] arrKanzlei = null;
                            lock (_oConfigLock)
                            {
                                KanzleiDictionary colKanzleien = ProviderConfiguration.Instance.Kanzleien;
                                // With no Kanzleien, arrKanzlei stays null and the reply is plain
                                // success without parameters.
                                if (colKanzleien.Count > 0)
                                {
                                    arrKanzlei = new string[colKanzleien.Count];
                                    int i = 0;
                                    foreach (KanzleiElement kz in colKanzleien)
                                    {
                                        arrKanzlei[i++] = kz.Name;
                                    }
                                }
                            }
                            if (null == arrKanzlei)
                            {
                                msgAns = Message.MsgSuccess;
                            }
                            else
                            {
                                msgAns = new Message("ok", arrKanzlei);
                            }
                            break;
                        }
                    // Lists every Kanzlei whose databases contain the given name; no match gives
                    // plain success.
                    case "getKanzleienForDatabase":
                        if (e.Received.Parameters.Count < 1)
                        {
                            msgAns = Message.CreateErrorMsg("fehlender Parameter");
                            break;
                        }
                        {
                            string strDbName = e.Received.Parameters[0];
                            var liKanzleien = new List<string>();
                            lock (_oConfigLock)
                            {
                                foreach (KanzleiElement kz in ProviderConfiguration.Instance.Kanzleien)
                                {
                                    if (kz.Databases.ContainsKey(strDbName))
                                    {
                                        liKanzleien.Add(kz.Name);
                                    }
                                }
                            }

                            if (liKanzleien.Count == 0)
                            {
                                msgAns = Message.MsgSuccess;
                                break;
                            }
                            msgAns = new Message("ok", liKanzleien.ToArray());
                        }

                        break;
                    // Parameters are the Kanzlei name and its password. An existing name, or any
                    // name while exactly one Kanzlei exists and the given name is empty (see
                    // GetKanzlei), is rejected.
                    case "addKanzlei":
                        if (e.Received.Parameters.Count < 2)
                        {
                            msgAns = Message.CreateErrorMsg("fehlender Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        strName = e.Received.Parameters[1];
                        lock (_oConfigLock)
                        {
                            kanzlei = GetKanzlei(ProviderConfiguration.Instance.Kanzleien, strKanzlei);
                            if (null != kanzlei)
                            {
                                msgAns = Message.CreateErrorMsg("Kanzlei existiert bereits");
                                break;
                            }
                            kanzlei = new KanzleiElement(strKanzlei, strName);
                            ProviderConfiguration.Instance.Kanzleien.Add(strKanzlei, kanzlei);

                            // The new password is encrypted in memory first, so Save never writes
                            // it in plain text.
                            EncryptPasswords(false);
                            ProviderConfiguration.Instance.Save();
                        }
                        break;
                    case "remKanzlei":
                        if (e.Received.Parameters.Count < 1)
                        {
                            msgAns = Message.CreateErrorMsg("fehlender Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        msgAns = CheckKanzleiAndDatabase(strKanzlei, null, out kanzlei, out db);
                        lock (_oConfigLock)
                        {
                            kanzlei = GetKanzlei(ProviderConfiguration.Instance.Kanzleien, strKanzlei);
                            if (null == kanzlei)
                            {
                                msgAns = Message.CreateErrorMsg("unbekannte Kanzlei");
                                break;
                            }
                            // Each database of the Kanzlei is unpublished with its decrypted
                            // password before the Kanzlei is removed from the configuration and
                            // saved.
                            foreach (DatabaseElement db2 in kanzlei.Databases)
                            {
                                DataProvider.Instance.UnpublishDB(kanzlei.Name, DecryptPassword(kanzlei.Password), db2);
                                providersWrongPassword.Remove(kanzlei.Name);
                            }
                            ProviderConfiguration.Instance.Kanzleien.Remove(kanzlei.Name);
                            ProviderConfiguration.Instance.Save();
                        }
                        break;
                    // Reads one Kanzlei property by name; a null property value is sent back as an
                    // empty string.
                    case "getKanzleiSetting":
                        if (e.Received.Parameters.Count < 2)
                        {
                            msgAns = Message.CreateErrorMsg("fehlende Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        strParameter = e.Received.Parameters[1];
                        lock (_oConfigLock)
                        {
                            kanzlei = ProviderConfiguration.Instance.Kanzleien[strKanzlei];
                            if (null == kanzlei)
                            {
                                msgAns = Message.CreateErrorMsg("unbekannte Kanzlei");
                                break;
                            }
                            String s = kanzlei.GetProperty(strParameter);
                            if (null == s)
                            {
                                s = string.Empty;
                            }
                            strValue = s;
                        }
                        msgAns = new Message("ok", strValue);
                        break;
                    case "changeKanzleiSetting":
                        if (e.Received.Parameters.Count < 3)
                        {
                            msgAns = Message.CreateErrorMsg("fehlende Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        strParameter = e.Received.Parameters[1];
                        strValue = e.Received.Parameters[2];
                        lock (_oConfigLock)
                        {
                            kanzlei = GetKanzlei(ProviderConfiguration.Instance.Kanzleien, strKanzlei);
                            if (null == kanzlei)
                            {
                                msgAns = Message.CreateErrorMsg("unbekannte Kanzlei");
                                break;
                            }
                            // Writes and saves only when the value changes. EncryptPasswords
                            // covers the case where the property was the password, and removing
                            // the wrong-password mark lets the next sync try publishing again.
                            if (strValue != kanzlei.GetProperty(strParameter))
                            {
                                kanzlei.SetProperty(strParameter, strValue);
                                EncryptPasswords(false);
                                providersWrongPassword.Remove(kanzlei.Name);
                                ProviderConfiguration.Instance.Save();
                            }
                        }
                        break;
                    case "getDatabases":
                        if (e.Received.Parameters.Count < 1)
                        {
                            msgAns = Message.CreateErrorMsg("fehlender Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        string[] arrDbs = null;
                        lock (_oConfigLock)
                        {
                            kanzlei = GetKanzlei(ProviderConfiguration.Instance.Kanzleien, strKanzlei);
                            if (null == kanzlei)
                            {
                                msgAns = Message.CreateErrorMsg("unbekannte Kanzlei");
                            }
                            else if (kanzlei.Databases.Count > 0)
                            {
                                arrDbs = new string[kanzlei.Databases.Count];
                                int i = 0;
                                foreach (DatabaseElement dbTmp in kanzlei.Databases)
                                {
                                    arrDbs[i++] = dbTmp.Name;
                                }
                            }
                        }
                        // An unknown Kanzlei has already set an error; a Kanzlei without databases
                        // gets plain success.
                        if (null == arrDbs)
                        {
                            if (null == msgAns)
                            {
                                msgAns = Message.MsgSuccess;
                            }
                        }
                        else
                        {
                            msgAns = new Message("ok", arrDbs);
                        }
                        break;
                    case "addDatabase":
                        if (e.Received.Parameters.Count < 2)
                        {
                            msgAns = Message.CreateErrorMsg("fehlende Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        strDb = e.Received.Parameters[1];
                        // The optional third parameter is the connection string; without it,
                        // DatabaseElement gets null.
                        string strCs = null;
                        if (e.Received.Parameters.Count > 2)
                        {
                            strCs = e.Received.Parameters[2];
                        }
                        lock (_oConfigLock)
                        {
                            kanzlei = GetKanzlei(ProviderConfiguration.Instance.Kanzleien, strKanzlei);
                            if (null == kanzlei)
                            {
                                msgAns = Message.CreateErrorMsg("unbekannte Kanzlei");
                            }
                            else if (kanzlei.Databases.ContainsKey(strDb))
                            {
                                msgAns = Message.CreateErrorMsg("Die Datenbank wurde schon freigegeben");
                            }
                            else
                            {
                                db = new DatabaseElement(strDb, strCs);
                                kanzlei.Databases.Add(strDb, db);
                                // The configuration is saved before publishing, so the database
                                // stays configured even if publishing fails; the error text says
                                // so, and later syncs retry it.
                                ProviderConfiguration.Instance.Save();
                                DataProvider.PublishResult pr = DataProvider.Instance.PublishDB(kanzlei.Name, DecryptPassword(kanzlei.Password), db);
                                if (DataProvider.PublishResult.Success != pr)
                                {
                                    msgAns = Message.CreateErrorMsg("Die Datenbank wurde den Freigaben hinzugfügt, konnte aber nicht freigegeben werden. Prüfen Sie die onlineakte-Logdatei");
                                }
                            }
                        }
                        break;
                    case "remDatabase":
                        if (e.Received.Parameters.Count < 2)
                        {
                            msgAns = Message.CreateErrorMsg("fehlende Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        strDb = e.Received.Parameters[1];
                        msgAns = CheckKanzleiAndDatabase(strKanzlei, strDb, out kanzlei, out db);
                        if (msgAns != null)
                        {
                            break;
                        }

                        lock (_oConfigLock)
                        {
                            // The database is removed from the configuration and saved even if
                            // unpublishing fails; only the answer reports the failure.
                            bool blUnpublished = DataProvider.Instance.UnpublishDB(kanzlei.Name, DecryptPassword(kanzlei.Password), db);
                            kanzlei.Databases.Remove(strDb);
                            ProviderConfiguration.Instance.Save();
                            if (!blUnpublished)
                            {
                                msgAns = Message.CreateErrorMsg("Die Datenbank wurde aus den Freigaben entfernt, konnte aber nicht auf dem Server gelöscht werden. Prüfen Sie die Onine-Akte-Logdatei");
                            }
                            else
                            {
                                msgAns = Message.MsgSuccess;
                            }
                        }

                        break;
                    // Returns the connection string stored for the database, which can be null if
                    // addDatabase got none.
                    case "getConnectionString":
                        if (e.Received.Parameters.Count < 2)
                        {
                            msgAns = Message.CreateErrorMsg("fehlende Parameter");
                            break;
                        }
                        strKanzlei = e.Received.Parameters[0];
                        strDb = e.Received.Parameters[1];
                        msgAns = CheckKanzleiAndDatabase(strKanzlei, strDb, out kanzlei, out db);
                        if (msgAns != null)
                        {
                            break;
                        }
                        msgAns = new Message("ok", db.ConnectionString);
                        break;
                    // Sends the queued mails right away, outside the timer's interval or
                    // daily-time rules.
                    case "sendMails":
                        {
                            EMailSender.Instance.SendMails();
                            break;
                        }
                    case "sendTestMail":
                        {
                            // Parameters: sender address, sender name, recipient address,
                            // recipient name, subject, body. The first configured Kanzlei only
                            // supplies a name and password for the copy. With no Kanzlei
                            // configured, kvp.Value is null, and the exception reaches the outer
                            // catch, which answers with an error.
                            var kvp = ProviderConfiguration.Instance.Kanzleien.FirstOrDefault();
                            var kz = new KanzleiElement(kvp.Value.Name, kvp.Value.Password); // eine Kopie: die Konfiguration bleibt, wie sie ist
                            kz.EMailBcc = null;
                            kz.EMailAddress = e.Received.Parameters[0];
                            kz.EMailName = e.Received.Parameters[1];

                            EMail em = new EMail();
                            em.Kanzlei = kz;
                            em.Address = e.Received.Parameters[2];
                            em.Name = e.Received.Parameters[3];
                            EMailSender.Instance.SendAndFormatEMail(em, e.Received.Parameters[4], e.Received.Parameters[5]); // ausnahmsweise kein try catch...
                            break;
                        }
                    // Reloads the configuration from storage, then syncs, so external edits to the
                    // file take effect without a restart.
                    case "loadConfig":
                        lock (_oConfigLock)
                        {
                            ProviderConfiguration.Instance.Load();
                        }
                        SyncPublishedDbsWithSettings();
                        break;
                    // Answers "y" only in the Online state; Unknown, Offline and DeepOffline all
                    // answer "n".
                    case "isonline":
                        if (_connState == ConnectionState.Online)
                        {
                            msgAns = new Message("y");
                        }
                        else
                        {
                            msgAns = new Message("n");
                        }
                        break;
                    // Unpublishes all configured databases, then clears the export records and
                    // publishes again.
                    case "republish":
                        {
                            UnpublishAll();
                            ReestablishExports();
                            break;
                        }
                    // Parameters: Kanzlei, database and a numeric BetNr. It invites that
                    // participant in the database and mails the invitation. The database changes
                    // are committed only when the mail was sent without error.
                    case "inviteMandant":
                        {
                            if (e.Received.Parameters.Count < 3)
                            {
                                msgAns = Message.CreateErrorMsg("fehlende Parameter");
                                break;
                            }
                            strKanzlei = e.Received.Parameters[0];
                            strDb = e.Received.Parameters[1];
                            int betnr;
                            if (!Int32.TryParse(e.Received.Parameters[2], out betnr))
                            {
                                msgAns = Message.CreateErrorMsg("falsches Parameterformat für BetNr");
                                break;
                            }
                            msgAns = CheckKanzleiAndDatabase(strKanzlei, strDb, out kanzlei, out db);
                            if (msgAns != null)
                            {
                                break;
                            }
                            try
                            {
                                // DBHelper2.Env gives an environment for the named database;
                                // disposing the holder ends it, and a failed mail leaves it
                                // without Commit.
                                using (ISqlBaseEnvHolder envHolder = DBHelper2.Env(strDb))
                                {
                                    SqlBaseEnv env = envHolder.V;

                                    string mandantMail, mandantName, benutzerName, betName;
                                    DBHelper2.InviteUser(env, betnr, out mandantMail, out mandantName, out benutzerName,
                                        out betName);

                                    // The test flag comes from the "onlineakte" system variable
                                    // and is on only when its value equals "1"; it is passed to
                                    // SendInvitationMail.
                                    bool bTest = RalmevoDBHelper.GetSystemVar(env, "onlineakte", 8) == "1";

                                    string strEMailError = EMailSender.SendInvitationMail(strDb, kanzlei, betnr, 
                                        mandantMail, benutzerName, betName, bTest);
                                    // SendInvitationMail signals success with an empty or null
                                    // text; any other text is sent back as the error message.
                                    if (String.IsNullOrEmpty(strEMailError))
                                    {
                                        env.Commit();
                                        msgAns = Message.MsgSuccess;
                                    }
                                    else
                                    {
                                        msgAns = Message.CreateErrorMsg(strEMailError);
                                    }

                                }
                                break;
                            }
                            catch (DbException exd)
                            {
                                // Database errors are logged in full, but the answer carries only
                                // the text filtered by SqlBaseHelper.FilterExMsg.
                                Log("Fehler beim Einladen des Mandanten: " + exd.ToString());
                                msgAns = Message.CreateErrorMsg(SqlBaseHelper.FilterExMsg(exd));
                                break;
                            }
                            catch (Exception exg)
                            {
                                Log("Fehler beim Einladen des Mandanten: " + exg.ToString());
                                msgAns = Message.CreateErrorMsg(exg.Message);
                                break;
                            }
                        }
                    // An unknown command gets an error answer; the client sees the exact text
                    // "unbekannter Befehl".
                    default:
                        msgAns = Message.CreateErrorMsg("unbekannter Befehl");
                        break;
                }
            }
            catch (Exception ex)
            {
                // This catches what the cases do not handle themselves, so the client always gets
                // an answer.
                msgAns = Message.CreateErrorMsg("Ausnahmefehler: " + ex.Message);
            }
            // Commands that set no answer, for example remSetting or a successful changeSetting,
            // are answered with MsgSuccess.
            if (msgAns == null)
            {
                msgAns = Message.MsgSuccess;
            }
            e.SendAnswer(msgAns);
            // The listener is restarted on the new port only after the answer has been sent on the
            // current connection. An unchanged or zero port leaves it alone.
            if (newPort != 0 && newPort != tcpMessagingServer.Port)
            {
                tcpMessagingServer.StopListen();
                tcpMessagingServer.Port = newPort;
                tcpMessagingServer.StartListen();
            }
        }

        /// <summary>
        /// Returns the portal address from the OnlineAkteUrl setting, or the built-in default when
        /// the setting is missing.
        /// </summary>
        public static String OnlineAkteUrl()
        {
            return ProviderConfiguration.Instance.GetAppSetting("OnlineAkteUrl", "https://www.portal.example/onlineakte/");
        }

        /// <summary>
        /// Disposes the designer components, the command server and the timer, and then the base
        /// service in the finally block even if one of them throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                tcpMessagingServer.Dispose();
                _timerOneMinute.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Designer setup: the component container owns the command server, whose NewMessage event
        /// goes to tcpMessagingServer_NewMessage. CanHandlePowerEvent and CanShutdown make the
        /// service receive the calls handled by OnPowerEvent and OnShutdown. The port set here is
        /// replaced in Worker by RemotePort.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tcpMessagingServer = new Velvitra.Ext.Net.TcpMessagingServer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.tcpMessagingServer)).BeginInit();
            this.tcpMessagingServer.Port = 44582;
            this.tcpMessagingServer.NewMessage += new System.EventHandler<Velvitra.Ext.Net.MessageEventArgs>(this.tcpMessagingServer_NewMessage);
            this.CanHandlePowerEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "OnlineAkteProvider";
            ((System.ComponentModel.ISupportInitialize)(this.tcpMessagingServer)).EndInit();
        }
    }
}
