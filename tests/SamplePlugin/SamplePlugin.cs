/*
 * A provider plugin registered as Test. Init counts its calls, Echo returns the user, BetNr, that
 * count and the first parameter, and Upper, open only to Mitarbeiter, upper-cases each parameter.
 */
using System.Linq;
using AdvoNetCommon;
using Velvitra.OnlineAkte.Plugin;
using Velvitra.OnlineAkte.ProviderCommon;

[ProviderPlugin("Test")]
public class SamplePlugin
{
  private int _nInits;

  [PluginInitFunction]
  public void Init() { _nInits++; }

  [PluginMethodObj]
  public object[] Echo(LoginData loginData, int nBetNr, string strConnection, object[] arParams, ILogger logger)
  {
    return new object[] { loginData.User, nBetNr, _nInits, arParams[0] };
  }

  [PluginMethodStr("Upper"), AllowedRoles("Mitarbeiter")]
  public string[] ToUpper(LoginData loginData, int nBetNr, string strConnection, string[] arParams, ILogger logger)
  {
    return arParams.Select(s => s.ToUpper()).ToArray();
  }
}
