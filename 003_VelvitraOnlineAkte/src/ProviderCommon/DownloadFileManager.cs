using System;
using System.IO;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class DownloadFileManager : FileManagerBase
    {
        public static DownloadFileManager Instance { get { return _instance; } }
        static DownloadFileManager _instance = new DownloadFileManager();
        protected DownloadFileManager() { }

        public string OpenFile(string strName, string strDir, out int nSize, out string strError)
        {
            throw new NotImplementedException("issue 6");
        }

        public byte[] GetData(string strId, int nSize)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
