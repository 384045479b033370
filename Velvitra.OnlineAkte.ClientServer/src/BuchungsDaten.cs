/*
 * Plain data record for one booking entry: an amount with an optional tax amount and rate, a text,
 * two optional dates and further optional values, all open to read and write.
 */
using System;

namespace Velvitra.OnlineAkte.ClientServer
{
  public class BuchungsDaten
	{
		#region Properties
		public int Akte { get; set; }

		public decimal Betrag { get; set; }

		public decimal? Umsatzsteuerbetrag { get; set; }

		public decimal? Umsatzsteuersatz { get; set; }

		public bool? Bgb367 { get; set; }

		public short? FKnr { get; set; }

		public string Text { get; set; }

		public DateTime? Buchungsdatum { get; set; }

		public DateTime? Eingangsdatum { get; set; }

		public string SKonto { get; set; }
		#endregion
	}
}
