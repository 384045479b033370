/*
 * Exception for a missing function; every constructor's text is shown inside a German not-found
 * sentence.
 */
using System;
namespace Velvitra.OnlineAkte.ProviderCommon
{
	
	[Serializable]		
	public class CallNotRegisteredException : Exception
	{
		public CallNotRegisteredException(string strFunc) : base(strFunc)
		{
		}

		public CallNotRegisteredException()	: base()
		{
		}

		public CallNotRegisteredException(string message, Exception innerException) 
			: base(message, innerException)
		{
		}

		public override string Message
		{
			get 
            {
				// The parameterless constructor embeds the framework's default message here
				// instead of a function name.
				return string.Format("Die Funktion {0} wurde nicht gefunden", base.Message);
			}
		}
    }
}
