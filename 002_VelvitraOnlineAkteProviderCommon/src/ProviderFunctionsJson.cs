/*
 * String functions that take and give JSON; they may be called without a login.
 */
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
            throw new System.NotImplementedException("issue 9");
        }
    }
}
