/*
 * Serializable record of one staff member: MaNr, Kuerzel and a name.
 */
using System;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamMitarbeiter
  {
    public short MaNr { get; set; }
    public string Kuerzel { get; set; }
    public string Name { get; set; }
  }
}
