/*
 * Party record that adds three Betreff strings to ParamBet; XmlSerializer writes the base members
 * first.
 */
using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamBet2 : ParamBet
  {
    #region public Poperties
    public string Betreff { get; set; }

    public string Betreff2 { get; set; }

    public string Betreff3 { get; set; }
    #endregion
  }
}
