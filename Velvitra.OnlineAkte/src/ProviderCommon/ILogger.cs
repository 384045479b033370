/*
 * Logging contract with four severity levels, ordered from debug to error. Both Log overloads
 * default to information, and one also takes an exception.
 */
using System;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public enum eLogLevel
    {
        debug,
        information,
        warning,
        error
    }

    public interface ILogger
    {
        eLogLevel LogLevel { get; }
        void Log(string strMsg, eLogLevel ll = eLogLevel.information);
        void Log(Exception ex, string strMsg, eLogLevel ll = eLogLevel.information);
    }
}
