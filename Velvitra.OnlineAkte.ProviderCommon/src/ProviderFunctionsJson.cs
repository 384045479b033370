/*
 * String functions that take and give JSON; they are called without a login.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    internal static class ProviderFunctionsJson
    {
        public static bool HasFunction(string strFunc)
        {
            return strFunc == "ActivateUserJson";
        }

        public static string[] Call(string strFunc, ProviderFunctions.GenericCallData gcd, string[] arParams, ILogger logger)
        {
            return new string[] { ActivateUserJson(gcd, JObject.Parse(arParams[0]), logger) };
        }

        /// <summary>
        /// {"BetNr": .., "Benutzer": .., "Passwort": ..}: der eingeladene Mandant setzt mit dem Benutzernamen
        /// aus der Einladung sein Kennwort; Antwort {"Ok": true|false, "Meldung": ..}.
        /// </summary>
        private static string ActivateUserJson(ProviderFunctions.GenericCallData gcd, JObject o, ILogger logger)
        {
            bool bOk = DBHelper2.ActivateUser(gcd.ConnectionString, (int)o["BetNr"], (string)o["Benutzer"], (string)o["Passwort"]);
            if (logger != null)
                logger.Log(string.Format("{0} / ActivateUserJson: BetNr {1}: {2}", gcd.loginData.Database, o["BetNr"], bOk));
            return JsonConvert.SerializeObject(new { Ok = bOk, Meldung = bOk ? "Der Zugang wurde aktiviert." : "Der Zugang konnte nicht aktiviert werden." });
        }
    }
}
