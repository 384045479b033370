/*
 * Expense record held in public fields, most of them nullable so a caller can leave them unset.
 */
using System;

namespace Velvitra.OnlineAkte.ClientServer
{
  public class ParamAuslage
	{
		public int? Akte;
		public string Art;
		public string Text;
		public DateTime? BDatum;
		public decimal? Betrag;
		public string Benutzer;

		// Honosystem
		public string Einheit;
		public decimal? Anzahl;
		public int? IdNr;
		public int? VVNr;
		public short? Instanz;
	}
}
