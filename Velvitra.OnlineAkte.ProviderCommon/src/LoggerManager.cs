/*
 * The log of each Kanzlei and database: a file Logs/<Kanzlei>_<Datenbank>.log beside the program,
 * with the level of the appSetting LogLevel (debug, information, warning, error).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class LoggerManager
    {
        /// <summary>
        /// The single shared manager. The protected constructor means no other code creates one,
        /// except a subclass.
        /// </summary>
        private static LoggerManager _instance = new LoggerManager();
        public static LoggerManager Instance { get { return _instance; } }

        /// <summary>
        /// Caches one logger per key. Every read and write of this dictionary happens inside lock
        /// (_loggers), so two threads asking for a new key cannot create two loggers.
        /// </summary>
        private readonly Dictionary<string, FileLogger> _loggers = new Dictionary<string, FileLogger>();

        protected LoggerManager() { }

        public FileLogger GetLogger(string strKanzlei, string strDatabase)
        {
            // The key doubles as the file name. For example, Kanzlei "Nord" and database "Haupt"
            // give key "Nord_Haupt" and the file Logs/Nord_Haupt.log.
            string strKey = strKanzlei + "_" + strDatabase;
            lock (_loggers)
            {
                FileLogger logger;
                if (!_loggers.TryGetValue(strKey, out logger))
                {
                    eLogLevel ll;
                    // The setting is read only when a logger is first created for a key. A missing
                    // value, or one Enum.TryParse rejects (it is case-sensitive), falls back to
                    // information.
                    if (!Enum.TryParse(ProviderConfiguration.Instance.GetAppSetting("LogLevel"), out ll))
                        ll = eLogLevel.information;
                    string strDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs");
                    _loggers[strKey] = logger = new FileLogger(Path.Combine(strDir, strKey + ".log"), ll);
                }
                return logger;
            }
        }
    }

    public class FileLogger : ILogger
    {
        private readonly string _strFile;

        public FileLogger(string strFile, eLogLevel ll)
        {
            _strFile = strFile;
            LogLevel = ll;
        }

        public eLogLevel LogLevel { get; private set; }

        public void Log(string strMsg, eLogLevel ll = eLogLevel.information)
        {
            // A message whose level compares lower than the configured one is dropped before the
            // file is touched.
            if (ll < LogLevel)
                return;
            // The lock makes appends from threads sharing this logger run one at a time. The
            // folder is created on every write, so log files still appear if the folder was
            // removed after startup.
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_strFile));
                File.AppendAllText(_strFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, ll, strMsg, Environment.NewLine));
            }
        }

        public void Log(Exception ex, string strMsg, eLogLevel ll = eLogLevel.information)
        {
            // Joins the exception's ToString, which includes type, message and stack trace, onto
            // the text as a single entry.
            Log(strMsg + ": " + ex, ll);
        }
    }
}
