using System.Configuration;
using System.Collections.Generic;
using System.Xml;

namespace Velvitra.OnlineAkte.ProviderCommon {
    /// <summary>
    /// Das Singleton für die Konfiguration.
    /// Im Gegensatz zu .NET Framework Provider werden alle Configurationsdaten
    /// zu diesem Singleton zugewiesen.
    /// 
    /// Dies ist deshalb notwendig, um Selbststarts der einzelnen Anwendungen
    /// zu steuern.
    /// </summary>
    public class ProviderConfiguration {
        private const string _strSection = "Kanzleien";
        private const string _strAppSettings = "appSettings";

        /// <summary>
        /// Speichert die einzige Instanz der Klasse.
        /// Konstruktor für diese Instanz wird direkt zur Klasse operiert,
        /// weil keine geschützte Konstruktor wäre sonst möglich.
        /// </summary>
        private static ProviderConfiguration _instance = new ProviderConfiguration();
        /// <summary>
        /// Konstruktor ist geschützt, weil diese Klasse ist Singleton.
        /// 
        /// Zugriff zu einiger Instanz geschieht über die Instance-Eigenschaft.
        /// </summary>
        protected ProviderConfiguration() { }

        /// <summary>
        /// Zugriff zur Singleton-Instanz der Klasse.
        /// </summary>
        public static ProviderConfiguration Instance { get { return _instance; } }

        /// <summary>
        /// Konfiguration der ganzen Anwendung.
        /// Enthält alle &lt;appSettings&gt;.
        /// </summary>
        private Configuration _config;
        /// <summary>
        /// Alle Kanzleien mit den einzelnen Zugriffsdaten.
        /// </summary>
        private KanzleiDictionary _kanzleien;
        /// <summary>
        /// Lock für den Zugriff zur Konfiguraion.
        /// </summary>
        private object _oLock = new object();

        public object SyncRoot { get { return _oLock; } }

        public KanzleiDictionary Kanzleien { get { return _kanzleien; } }
        public AppSettingsSection AppSettings { get { return _config.AppSettings; } }

        /// <summary>
        /// Überprüft, ob die Konfiguration der Kanzleien geladen wurde.
        /// </summary>
        public bool HasConfig() {
            lock (_oLock) {
                return _kanzleien != null;
            }
        }

        public string GetAppSetting(string strName) {
            return GetAppSetting(strName, string.Empty);
        }

        public string GetAppSetting(string strName, string strDefaultValue) {
            KeyValueConfigurationElement el = _config.AppSettings.Settings[strName];
            if (el == null) return strDefaultValue;
            return el.Value;
        }

        public void SetAppSetting(string strName, string strValue) {
            KeyValueConfigurationElement el = _config.AppSettings.Settings[strName];
            if (el == null) {
                _config.AppSettings.Settings.Add(strName, strValue);
            }
            else {
                el.Value = strValue;
            }
        }

        public bool RemoveAppSetting(string strName) {
            if (_config.AppSettings.Settings[strName] != null) {
                _config.AppSettings.Settings.Remove(strName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gibt alle Namen der AppSettings-Werte im Array zurück.
        /// </summary>
        /// <param name="strPrefix">Prefix; wenn leer, dann werden Namen ohne Filter zurückgegeben</param>
        public IEnumerable<string> GetAppSettingNames(string strPrefix) {
            List<string> lstNames = new List<string>();
            foreach (string strKey in _config.AppSettings.Settings.AllKeys) {
                if (string.IsNullOrEmpty(strPrefix) || strKey.StartsWith(strPrefix))
                    lstNames.Add(strKey);
            }
            return lstNames;
        }

        public void SetEmailLastSent(System.DateTime dt) {
            KeyValueConfigurationElement el = _config.AppSettings.Settings["EMailLastSent"];
            if (el == null) {
                _config.AppSettings.Settings.Add("EMailLastSent", XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Local));
            }
            else {
                el.Value = XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Local);
            }
        }

        /// <summary>
        /// Lädt die Konfiguration.
        /// Durch interne Locks ist gewährleistet, dass die Konfiguration
        /// geladen wird, während Zugriff suspendiert ist.
        /// </summary>
        public void Load() {
            lock (_oLock) {
                ConfigurationManager.RefreshSection(_strSection);
                ConfigurationManager.RefreshSection(_strAppSettings);
                _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                KanzleienConfigSection s = _config.GetSection(_strSection) as KanzleienConfigSection;
                _kanzleien = s != null ? s.Kanzleien : null;
            }
        }
        public void Save() {
            lock (_oLock) {
                if (_config == null)
                    throw new System.InvalidOperationException("No Kanzlei configuration section");
                _config.Save(ConfigurationSaveMode.Full);
            }
        }
    }
}
