/*
 * Case record with an extra Notariat flag, built either empty or as a copy of a ParamAkte.
 */
namespace Velvitra.OnlineAkte.ClientServer
{
  public class ParamAkteExt : ParamAkte
  {
		public bool Notariat;

		public ParamAkteExt()
		{
		}

		/// <summary>
		/// Copies each property by hand, so a property added to ParamAkte must be added here too or
		/// it is lost; Notariat stays false.
		/// </summary>
		public ParamAkteExt(ParamAkte src)
		{
			Id = src.Id;
			Az = src.Az;
			Rubrum = src.Rubrum;
			Wegen = src.Wegen;
			Referat = src.Referat;
			Angelegt = src.Angelegt;
			Wert = src.Wert;
			SB = src.SB;
			Vstab = src.Vstab;
			MBez = src.MBez;
			GBez = src.GBez;
			Notizen = src.Notizen;
			AFrei1 = src.AFrei1;
			Rvg = src.Rvg;
			Ablage = src.Ablage;
			Abgelegt = src.Abgelegt;
		}
	}
}
