/*
 * Serializable deadline record made of non-nullable dates, numbers and strings, so an unset date
 * stays DateTime.MinValue. TermineTodosHelper shifts its six DateTime fields between local time
 * and UTC.
 */
using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamFrist
  {
    public DateTime DatumBeginn { get; set; }

    public string Art { get; set; }

    public int Nr { get; set; }

    public string Text { get; set; }

    public int FrNr { get; set; }

    public string Erledigt { get; set; }

    public string Status { get; set; }

    public string Kuerzel { get; set; }

    public string SB { get; set; }

    public DateTime Vorfrist { get; set; }

    public string Notfrist { get; set; }

    public int Adressat { get; set; }

    public int Master { get; set; }

    public DateTime Erledigt_Datum { get; set; }

    public string Privat { get; set; }

    public int ArtNr { get; set; }

    public int KZ { get; set; }

    public string Prioritaet { get; set; }

    public DateTime Datum { get; set; }

    /// <summary>
    /// XmlSerializer writes no usable value for a TimeSpan, so Dauer is skipped and DauerTicks
    /// carries it instead.
    /// </summary>
    [XmlIgnore]
    public TimeSpan Dauer { get; set; }
    /// <summary>
    /// Setting DauerTicks replaces Dauer; for example, 18000000000 ticks read back as 30 minutes.
    /// </summary>
    public long DauerTicks { get { return Dauer.Ticks;} set { Dauer = new TimeSpan(value); } }

    public string Notizen { get; set; }

    public int HNr { get; set; }

    public string Gespraechspartner { get; set; }

    public string Rufnummer { get; set; }

    public DateTime ZuletztGeaendertAm { get; set; }

    public DateTime ErinnerungsDatum { get; set; }
	}
}
