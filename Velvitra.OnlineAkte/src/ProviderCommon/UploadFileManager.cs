/*
 * Creates upload target files and fills them in chunks, tracking each one by an id in the registry
 * inherited from FileManagerBase. Outside code reaches the single instance through Instance.
 * NewFile validates the directory and name, picks a free physical name, preallocates the file to
 * the announced size and returns the id. Callers then use AddData until Complete is true, or
 * DeleteFile to discard the upload. NewFile reports failure by returning null with a message in
 * strError.
 */
using System;
using System.IO;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class UploadFileManager : FileManagerBase
    {
        /// <summary>
        /// The constructor is protected, so outside callers share this one instance and its
        /// dictionary.
        /// </summary>
        public static UploadFileManager Instance { get { return _instance; } }
        static UploadFileManager _instance = new UploadFileManager();
        protected UploadFileManager() { }

        public string NewFile( string strName, string strDir, int nSize, out string strError)
        {
            return NewFile(strName, strDir, nSize, null, out strError);
        }

        /// <summary>
        /// A caller-supplied Guid lets the id be chosen from outside. A duplicate is rejected
        /// before any file is touched.
        /// </summary>
        public string NewFile( string strName, string strDir, int nSize, string strGuid, out string strError)
        {
            strError = string.Empty;
            if (!Path.IsPathRooted(strDir))
            {
                strError = "Das Verzeichnis muss absolut angegeben werden.";
                return null;
            }
            if (!string.IsNullOrEmpty(strGuid) && _dictFiles.ContainsKey(strGuid))
            {
                strError = "Die Guid existiert bereits";
                return null;
            }
            // keine Doppelten!
            string strExt = Path.GetExtension(strName);
            string strBase = Path.GetFileNameWithoutExtension(strName);
            string strPhysicalName = strName;
            string strFullName = Path.Combine(strDir, strPhysicalName);
            // Rejects names that resolve outside strDir; for example, "..\x.pdf" returns null
            // before anything is created.
            if (!IsInsideDirectory(strDir, strFullName))
            {
                strError = "Ungültiger Dateiname.";
                return null;
            }
            // Appends a counter until the name is free. If "a.pdf" and "a_1.pdf" exist, the loop
            // yields "a_2.pdf". Name keeps the requested name, and PhysicalName keeps the one used
            // on disk.
            int n = 1;
            while (File.Exists(strFullName))
            {
                strPhysicalName = strBase + "_" + n + strExt;
                strFullName = Path.Combine(strDir, strPhysicalName);
                n++;
            }

            FileStream fs = null;
            try
            {
                Directory.CreateDirectory(strDir);
                fs = File.Create(strFullName);
                // Datei mit der vorgegebenen Grösse anlegen.
                // Beim sequentiellen Schreiben wird die Datei fragmentiert, das lässt sich aber verhindern, indem die schon gesamte Grösse angelegt wird.
                fs.SetLength(nSize);
                // Rewinds to the start so that AddData writes from offset 0 over the preallocated
                // length.
                fs.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception e)
            {
                // The partly created file is removed only if File.Create succeeded. If
                // CreateDirectory or Create itself throws, no file handle exists to clean up.
                if (fs != null)
                {
                    fs.Close();
                    File.Delete(strFullName);
                }
                strError = "Fehler beim Anlegen der Datei: " + e.Message;
                return null;
            }

            FileData fdata = new FileData { Directory = strDir, Name = strName, PhysicalName = strPhysicalName, Size = nSize, DataStream = fs };
            // The id is generated only after the file exists, so failed calls never register an
            // entry.
            if( string.IsNullOrEmpty(strGuid) )
                strGuid = Guid.NewGuid().ToString();
            _dictFiles[strGuid] = fdata;

            return strGuid;
        }

        private static bool IsInsideDirectory(string strDir, string strFullName)
        {
            string strBaseFull = Path.GetFullPath(strDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(strFullName).StartsWith(strBaseFull, StringComparison.OrdinalIgnoreCase);
        }

        public bool AddData(string strId, byte[] data)
        {
            FileData file;
            if (!_dictFiles.TryGetValue(strId, out file))
                return false;
            // Writing past the announced size throws instead of returning false; false means only
            // that the id is unknown. Offset grows by each chunk, so Complete becomes true when
            // the chunks add up exactly to Size.
            if (data.Length + file.Offset > file.Size)
                throw new ArgumentOutOfRangeException("data", "Zu lang");
            // efficientWrite ist hier zu aufwändig, da 
            // der Speicher für die Vergrösserung der Datei ja schon belegt ist.
            file.DataStream.Write(data, 0, data.Length);
            file.Offset += data.Length;
            return true;
        }

        /// <summary>
        /// The stream is closed first because an open handle would block the delete. If Close or
        /// Delete throws, the entry stays registered and false is returned.
        /// </summary>
        public bool DeleteFile(string strId)
        {
            FileData file;
            if (!_dictFiles.TryGetValue(strId, out file))
                return false;
            try
            {
                file.DataStream.Close();
                File.Delete(Path.Combine(file.Directory, file.PhysicalName));
                _dictFiles.Remove(strId);
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }
    }
}
