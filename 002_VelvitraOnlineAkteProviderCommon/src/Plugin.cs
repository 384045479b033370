/*
 * One loaded plugin class: its [PluginMethodObj] and [PluginMethodStr] methods by name.
 */
using System;
using System.Collections.Generic;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    internal class Plugin
    {
        public Plugin(Type type, string strPrefix)
        {
            throw new NotImplementedException("issue 6");
        }

        public bool Empty { get { throw new NotImplementedException("issue 6"); } }

        public object[] CallObjFunc(string strFunction, ProviderFunctions.GenericCallData gcd, object[] oParams, ILogger logger)
        {
            throw new NotImplementedException("issue 6");
        }

        public string[] CallStrFunc(string strFunction, ProviderFunctions.GenericCallData gcd, string[] arParams, ILogger logger)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
