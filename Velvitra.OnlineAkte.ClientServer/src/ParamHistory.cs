/*
 * Serializable history entry that links HNr, BetNr and Akte with a date, type, text, user and file
 * name. Gelesen and Modified stay null until set, and ParamUnreadHistory extends it.
 */
using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamHistory
  {
    public int HNr { get; set; }

    public int BetNr { get; set; }

    public int Akte { get; set; }

    public DateTime Dat { get; set; }
    
    public string Art { get; set; }
    
    public string Text { get; set; }

    public string Benutzer { get; set; }

    public string Datei { get; set; }

    public DateTime? Gelesen { get; set; }

    public DateTime? Modified { get; set; }
	}
}
