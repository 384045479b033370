/*
 * Round-trips any object through an XML string with XmlSerializer, and packs a four-part Version
 * into one int and back. Also holds shared error numbers, a prefix string and a combinable flag
 * set.
 */
using System;
using System.IO;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Velvitra.OnlineAkte.ClientServer
{
  static public class CsUtils
  {
		#region Constants
    public const int ErrKanzleiNotLoggedIn = 100;
    public const int ErrLogin = 101;
    public const int ErrKanzleiNotFound = 102;
    public const int ErrKanzleiNotAllowed = 103;

    public const string UploadFileTypesPrefix = "UploadFileTypes_";
		#endregion
        
		#region public methods    
		#region serialization
		/// <summary>
		/// Serializes by the runtime type, so a derived object such as ParamAkteExt gets its own
		/// root element; a null argument throws at GetType.
		/// </summary>
		static public string ToXml( object o )
    {
      StringBuilder sb = new StringBuilder();
      using( var sw = new StringWriter( sb ) )
      {
        XmlSerializer xs = new XmlSerializer( o.GetType() );
        xs.Serialize( sw, o );
      }
      return sb.ToString();
    }

    /// <summary>
    /// The reader refuses any DTD and resolves no external resources; the caller casts the returned
    /// object to t.
    /// </summary>
    static public object FromXml( string strXml, Type t )
    {
      XmlSerializer xs = new XmlSerializer( t );
      using( var sr = new StringReader( strXml ) )
      using( var xmlReader = new XmlTextReader( sr ) )
      {
        xmlReader.Normalization = false;
        xmlReader.DtdProcessing = DtdProcessing.Prohibit;
        xmlReader.XmlResolver = null;
        return xs.Deserialize( xmlReader );
      }
    }

    static public int VersionToInt( Version v )
    {
      return v.Major * 100000000
          + v.Minor * 10000
          + v.Build * 10
          + v.Revision;
    }

    static public Version IntToVersion( int nVersion )
    {
       int nV2;
       int nV1 = Math.DivRem( nVersion, 100000000, out nV2 );

       int nV3 = Math.DivRem( nV2, 10000, out nV2 );
       int nV4 = Math.DivRem( nV2, 10, out nV2 );

       return new Version( nV1, nV3, nV4, nV2 );
    }
    #endregion

    #region // Cache / File support stuff
    /// <summary>
    /// The values are powers of two, so they combine with | and are tested bit by bit.
    /// </summary>
    [Flags]
    public enum eFsArt
    {
      SmartphoneKalender = 0x01,
      OnlineAkte = 0x02,
      Dictamus = 0x04,
      AdvoNetWebSvc = 0x08
    }
    #endregion
    #endregion
  }
}
