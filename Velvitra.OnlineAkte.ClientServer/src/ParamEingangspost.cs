/*
 * Serializable record of one incoming mail item with case numbers, a date, type, text and file
 * name; only Dat and BetNr can be left null.
 */
using System;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamEingangspost
  {
    public string Name { get; set; }
    public int HNr { get; set; }
    public int Akte { get; set; }
    public string Az { get; set; }
    public string Rubrum { get; set; }
    public DateTime? Dat { get; set; }
    public string Art { get; set; }
    public string Text { get; set; }
    public string Datei { get; set; }
    public string VorgelegtVon { get; set; }

    // Honosystem
    public int? BetNr { get; set; }
  }
}
