/*
 * One loaded plugin class: its [PluginMethodObj] and [PluginMethodStr] methods by name, called
 * with (LoginData, BetNr, connection string, parameters, ILogger) on one instance of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AdvoNetCommon;
using Velvitra.OnlineAkte.Plugin;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    internal class Plugin
    {
        private readonly string _strPrefix;
        private readonly object _instance;
        /// <summary>
        /// Maps call names to methods for object-array and string-array calls. A method carrying
        /// both attributes appears in both maps.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _dictObj = new Dictionary<string, MethodInfo>();
        private readonly Dictionary<string, MethodInfo> _dictStr = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Sammelt die Plugin-Methoden; hat die Klasse welche, wird sie einmal angelegt und ihre Init-Funktion aufgerufen.
        /// </summary>
        public Plugin(Type type, string strPrefix)
        {
            _strPrefix = strPrefix;
            MethodInfo miInit = null;
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                PluginMethodObjAttribute attrObj = mi.GetCustomAttribute<PluginMethodObjAttribute>();
                if (attrObj != null)
                    _dictObj[attrObj.Name ?? mi.Name] = mi;
                PluginMethodStrAttribute attrStr = mi.GetCustomAttribute<PluginMethodStrAttribute>();
                if (attrStr != null)
                    _dictStr[attrStr.Name ?? mi.Name] = mi;
                // If several methods carry the init attribute, the last one enumerated is the one
                // that runs.
                if (mi.IsDefined(typeof(PluginInitFunctionAttribute)))
                    miInit = mi;
            }
            // A type with no plugin methods gets no instance, and its init method is not called.
            if (Empty)
                return;
            // Abstract types, which include static classes, get no instance, so only their static
            // methods can run.
            if (!type.IsAbstract)
                _instance = Activator.CreateInstance(type);
            if (miInit != null)
                Invoke(miInit, null);
        }

        public bool Empty { get { return _dictObj.Count == 0 && _dictStr.Count == 0; } }

        private object Invoke(MethodInfo mi, object[] args)
        {
            try
            {
                // Static methods get a null target; instance methods all share the single instance
                // created in the constructor.
                return mi.Invoke(mi.IsStatic ? null : _instance, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the plugin's own exception with its original stack instead of the
                // reflection wrapper. Throw never returns, so the following throw only satisfies
                // the compiler.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private object Call(Dictionary<string, MethodInfo> dict, string strFunction, ProviderFunctions.GenericCallData gcd, object arParams, ILogger logger)
        {
            MethodInfo mi;
            // An unknown name raises CallNotRegisteredException carrying prefix and name. For
            // example, prefix "Abc" and function "Liste" give "Abc_Liste".
            if (!dict.TryGetValue(strFunction, out mi))
                throw new CallNotRegisteredException(_strPrefix + "_" + strFunction);
            AllowedRolesAttribute roles = mi.GetCustomAttribute<AllowedRolesAttribute>();
            // With no AllowedRoles attribute, every login type may call the method. Otherwise the
            // enum name of the caller's LoginType must be in Roles.
            if (roles != null && !roles.Roles.Contains(gcd.loginData.LoginType.ToString()))
                throw new AdvoNetException(string.Format("Die Funktion {0}_{1} ist für {2} nicht erlaubt.", _strPrefix, strFunction, gcd.loginData.LoginType));
            // Every plugin method gets these five arguments in this order, so its signature must
            // match them.
            return Invoke(mi, new object[] { gcd.loginData, gcd.BetNr, gcd.ConnectionString, arParams, logger });
        }

        public object[] CallObjFunc(string strFunction, ProviderFunctions.GenericCallData gcd, object[] oParams, ILogger logger)
        {
            // The cast needs the plugin method to return object[] or null; CallStrFunc likewise
            // needs string[].
            return (object[])Call(_dictObj, strFunction, gcd, oParams, logger);
        }

        public string[] CallStrFunc(string strFunction, ProviderFunctions.GenericCallData gcd, string[] arParams, ILogger logger)
        {
            return (string[])Call(_dictStr, strFunction, gcd, arParams, logger);
        }
    }
}
