using System;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  [Serializable]
  public class ParamUnreadHistory : ParamHistory
	{
    public ParamUnreadHistory()
    {
    }

    public string Az { get; set; }

    public string Rubrum { get; set; }

    public string Wegen { get; set; }
  }
}
