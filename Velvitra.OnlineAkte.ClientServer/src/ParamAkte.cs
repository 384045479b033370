/*
 * Serializable case record with an identifier, reference strings, dates, a value and the eVstab
 * enum, read and written through XmlSerializer as public properties. ParamAkteExt copies every one
 * of them in its constructor.
 */
using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamAkte
  {
    #region enums
    public enum eVstab
    {
      NichtBerechtigt = 0,
      Berechtigt = 1,
      Befreit = 2,
      EigeneSache = 3,
      InnergLeistungen = 4
    }
    #endregion

    #region Public properties
    public int Id { get; set; }

    /// <summary>
    /// IsNullable false: a null Az is left out of the XML instead of being written as a nil
    /// element.
    /// </summary>
    [XmlElement(ElementName = "Az", IsNullable = false)]
    public string Az { get; set; }

    public string Rubrum { get; set; }
    
    public string Wegen { get; set; }

    public string Referat { get; set; }

    public DateTime? Angelegt { get; set; }

    public decimal? Wert { get; set; }

    public string SB { get; set; }
    
    /// <summary>
    /// IsNullable true: a null Vstab is written as an element marked xsi:nil rather than omitted.
    /// </summary>
    [XmlElement(IsNullable = true)]
    public eVstab? Vstab { get; set; }

    public string MBez { get; set; }

    public string GBez { get; set; }

    public string Notizen { get; set; }

    public string AFrei1 { get; set; }

    public short? Rvg { get; set; }

    public Int16? Ablage { get; set; }

    public DateTime? Abgelegt { get; set; }
    #endregion
  }
}
