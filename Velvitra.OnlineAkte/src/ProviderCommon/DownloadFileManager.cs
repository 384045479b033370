using System;
using System.IO;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class DownloadFileManager : FileManagerBase
    {
        public static DownloadFileManager Instance { get { return _instance; } }
        static DownloadFileManager _instance = new DownloadFileManager();
        protected DownloadFileManager() { }

        /// <summary>
        /// Öffnet die Datei zum Lesen und gibt ihre Kennung zurück, bei einem Fehler null.
        /// </summary>
        public string OpenFile(string strName, string strDir, out int nSize, out string strError)
        {
            nSize = 0;
            strError = string.Empty;
            FileStream fs;
            try
            {
                fs = File.OpenRead(Path.Combine(strDir, strName));
            }
            catch (Exception e)
            {
                strError = "Fehler beim Öffnen der Datei: " + e.Message;
                return null;
            }
            nSize = (int)fs.Length;
            string strId = Guid.NewGuid().ToString();
            _dictFiles[strId] = new FileData { Directory = strDir, Name = strName, PhysicalName = strName, Size = nSize, DataStream = fs };
            return strId;
        }

        /// <summary>
        /// Die nächsten höchstens nSize Bytes der Datei; am Ende ein leeres Array, für eine unbekannte Kennung null.
        /// </summary>
        public byte[] GetData(string strId, int nSize)
        {
            FileData file;
            if (!_dictFiles.TryGetValue(strId, out file))
                return null;
            byte[] data = new byte[Math.Min(nSize, file.Size - file.Offset)];
            int n = 0;
            while (n < data.Length)
                n += file.DataStream.Read(data, n, data.Length - n);
            file.Offset += n;
            return data;
        }
    }
}
