/*
 * Serializable record of one party: BetNr, name parts, postal address, several e-mail, phone and
 * fax strings, a title and salutation forms. All members except BetNr are strings, and
 * XmlSerializer omits any that are null, so an unset one comes back as null.
 */
using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamBet
  {
    #region public Poperties
    public int BetNr { get; set; }

    public string Anschrift { get; set; }

    public string Art { get; set; }

    public string Vorname { get; set; }

    public string Name { get; set; }

    public string Strasse { get; set; }

    public string Plz { get; set; }

    public string Ort { get; set; }

    public string Email { get; set; }

    public string EmailGesch { get; set; }

    public string Mobil { get; set; }

    public string Internet { get; set; }

    public string Telefax { get; set; }

    public string TelGesch { get; set; }

    public string TelPrivat { get; set; }

    public string FaxGesch { get; set; }

    public string FaxPrivat { get; set; }

    public string Titel { get; set; }

    public string Anrede { get; set; }

    public string BAnrede { get; set; }
    #endregion
  }
}
