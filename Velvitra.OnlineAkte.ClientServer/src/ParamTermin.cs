/*
 * Serializable appointment record. Datum holds the start as a full date and time, while the end is
 * split into DatumBis and UhrzeitBis. Reminder, preparation, travel and recurrence values come
 * with it. TermineTodosHelper converts these between local time and UTC and derives extra entries
 * from them. Spans that must survive XML get a Ticks twin.
 */
using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamTermin
  {
    /// <summary>
    /// Entries derived in TermineTodosHelper keep this Nr of 0.
    /// </summary>
    public ParamTermin()
    {
      Nr = 0;
    }

    #region Public properties

    public int FrNr { get; set; }

    public int Nr { get; set; }

    public DateTime Datum { get; set; }

    /// <summary>
    /// Time of day of the end; joined with DatumBis it gives the end moment.
    /// </summary>
    public TimeSpan UhrzeitBis { get; set; }
    /// <summary>
    /// XmlSerializer writes no usable TimeSpan value, so this long carries UhrzeitBis; setting it
    /// replaces UhrzeitBis.
    /// </summary>
    public long UhrzeitBisTicks { get { return UhrzeitBis.Ticks; } set { UhrzeitBis = new TimeSpan(value); } }
    
    public DateTime DatumBis { get; set; }

    public string Text { get; set; }

    public string Notiz { get; set; }

    public string Ort { get; set; }

    public string Raum { get; set; }

    public Int16 Erinnerung { get; set; }

    public TimeSpan ErinnerungsDauer { get; set; }
    /// <summary>
    /// Setting this replaces ErinnerungsDauer; ConvertReminder writes both.
    /// </summary>
    public long ErinnerungsDauerTicks { get { return ErinnerungsDauer.Ticks; } set { ErinnerungsDauer = new TimeSpan(value); } }

    public TimeSpan VorbereitungsDauer { get; set; }

    public TimeSpan Fahrzeit { get; set; }

    public string Plz { get; set; }

    public string Strasse { get; set; }

    public DateTime ErinnerungsDatum { get; set; }

    public Int16 Dauertermin { get; set; }

    public Int16 Abwesenheit { get; set; }

    public string Sb { get; set; }

    public string Anwalt { get; set; }

    public Int16 Vortermin { get; set; }

    public int ErneutErinnern { get; set; }

    public DateTime ZuletztGeaendertAm { get; set; }

    public string ZuletztGeaendertVon { get; set; }

    public string OptionalAttendees { get; set; }

    public Int16 Turnus { get; set; }

    public Int16 TurnusArt { get; set; }

    public Int16 Erledigt { get; set; }

    public DateTime ErledigtAm { get; set; }

    public Int16 Geloescht { get; set; }

    public string OrtFahrzeit { get; set; }

    /// <summary>
    /// AddAdditionalTermine adds an outbound entry for 1, a return entry for 2 and both for 3.
    /// </summary>
    public Int16 FahrtAnzeigen { get; set; }
    
    public Int16 Privat { get; set; }

    public Int16 UrlaubsArt { get; set; }

    public decimal UrlaubsTage { get; set; }

    #endregion
  }
}
