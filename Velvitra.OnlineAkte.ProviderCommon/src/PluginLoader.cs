/*
 * Loads plugin classes from the DLLs in a directory and routes calls named "Prefix_Function" to
 * the plugin registered under that prefix. Load fills the dictionary of the single shared
 * instance, and the two Call methods only read it, so Load must run first or every call throws.
 * GetPlugin splits the call name and looks up the prefix. The matching Plugin then receives the
 * remaining function name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Velvitra.OnlineAkte.Plugin;
using AdvoNetCommon;

namespace Velvitra.OnlineAkte.ProviderCommon {
    /// <summary>
    /// Lädt alle Plugins.
    /// </summary>
    class PluginLoader {
        /// <summary>
        /// {0} receives the full call name, prefix included.
        /// </summary>
        private const string _strCallErrorTempl = "Das Plugin für die Funktion \"{0}\" wurde nicht gefunden.";

        /// <summary>
        /// Singelton-Support.
        /// </summary>
        private static PluginLoader _instance;
        /// <summary>
        /// The static constructor creates the single instance once, before Instance is first read.
        /// </summary>
        static PluginLoader() { _instance = new PluginLoader(); }
        
        /// <summary>
        /// Zugriff auf die einige Instanz der Klasse.
        /// </summary>
        public static PluginLoader Instance { get { return _instance; } }

        /// <summary>
        /// Enthält alle geladenen Plugins.
        /// </summary>
        private Dictionary<string, Plugin> _dictPlugins = new Dictionary<string, Plugin>();


        private PluginLoader() {
        }

        /// <summary>
        /// Überprüft alle DLL im Plugin-Verzeichnis auf Plugin.
        /// Abschließend liegen alle Plugins in Dictionary.
        /// </summary>
        /// <param name="strDirectory">Plugin-Verzeichnis</param>
        public void Load(string strDirectory) {
            // A missing directory returns silently and leaves already registered plugins in place.
            if (!Directory.Exists(strDirectory)) 
                return;
            try {
                DirectoryInfo di = new DirectoryInfo(strDirectory);
                foreach (FileInfo fi in di.GetFiles("*.dll")) {
                    // A DLL that cannot be loaded or whose types cannot be read is skipped, and
                    // the remaining files are still checked.
                    try {
                        Assembly asm = Assembly.LoadFrom(fi.FullName);
                        Type[] types = asm.GetTypes();
                        foreach (Type type in types) {
                            if (!type.IsClass || !type.IsPublic)
                                continue;
                            // Passing false means only an attribute declared on the class itself
                            // counts, not one inherited from a base class. Only the first
                            // attribute found is used.
                            object[] oAttr = type.GetCustomAttributes(typeof(ProviderPluginAttribute), false);
                            if (oAttr.Length <= 0) continue;
                            ProviderPluginAttribute ppa = (ProviderPluginAttribute)oAttr[0];
                            Plugin plugin = new Plugin(type, ppa.Prefix);
                            if (!plugin.Empty) {
                                // The first plugin registered for a prefix wins. Later duplicates,
                                // including those found by a repeated Load, are ignored.
                                if (!_dictPlugins.ContainsKey(ppa.Prefix)) {
                                    _dictPlugins[ppa.Prefix] = plugin;
                                }
                            }
                        }
                    }
                    catch (Exception) {
                        // keine oder nicht ladbare Assembly: die übrigen DLL werden weiter geprüft
                    }
                }
            } catch { }
        }

        /// <summary>
        /// The name is split at the first underscore, so "Ab_Get_Data" gives prefix "Ab" and
        /// returns "Get_Data". Without an underscore, both results are null.
        /// </summary>
        private string SplitCallName(string strCall, out string strPrefix) {
            strPrefix = null;
            int i = strCall.IndexOf('_');
            if (i < 0) return null;
            strPrefix = strCall.Substring(0, i);
            return strCall.Substring(i + 1);
        }

        private Plugin GetPlugin(string strCall, out string strFunction) {
            string strPrefix;
            strFunction = SplitCallName(strCall, out strPrefix);
            // A leading underscore, as in "_Get", yields an empty prefix and therefore no plugin.
            if (string.IsNullOrEmpty(strPrefix))
                return null;
            if (_dictPlugins.ContainsKey(strPrefix)) {
                return _dictPlugins[strPrefix];
            }
            return null;
        }

        internal object[] CallFunction(string strFunc, ProviderFunctions.GenericCallData gcd, 
            object[] oParams, ILogger logger) 
        {
            string strFunction;
            Plugin plugin = GetPlugin(strFunc, out strFunction);
            // Unlike CallFunctionStr, this method reports an unknown prefix with an
            // AdvoNetException.
            if (plugin == null)
                throw new AdvoNetException(string.Format(_strCallErrorTempl, strFunc));
            return plugin.CallObjFunc(strFunction, gcd, oParams, logger);
        }

        internal string[] CallFunctionStr(string strFunc, ProviderFunctions.GenericCallData gcd,
            string[] oParams, ILogger logger) 
        {
            string strFunction;
            Plugin plugin = GetPlugin(strFunc, out strFunction);
            if (plugin == null)
                throw new InvalidOperationException(string.Format(_strCallErrorTempl, strFunc));
            return plugin.CallStrFunc(strFunction, gcd, oParams, logger);
        }
    }
}
