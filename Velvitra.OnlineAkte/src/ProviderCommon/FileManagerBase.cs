/*
 * Keeps a registry of files keyed by a string id. Each FileData holds the original and physical
 * names, the directory, the target size, the write offset and the open stream. Derived classes add
 * entries to _dictFiles. Close, GetFileName and Complete look entries up by id and return false or
 * null for unknown ids.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public class FileManagerBase
    {
        /// <summary>
        /// Dispose closes only the stream; the file on disk stays where it is.
        /// </summary>
        public class FileData : IDisposable
        {
            public string Name;
            public string PhysicalName;
            public string Directory;
            public int Size;
            public int Offset;
            public FileStream DataStream;

            public void Dispose()
            {
                if (null != DataStream)
                    DataStream.Close();
            }
        }

        /// <summary>
        /// The stream is disposed before the entry is removed, so no handle is kept once the id is
        /// gone. The file itself is not deleted.
        /// </summary>
        public bool Close(string strId)
        {
            FileData file;
            if (!_dictFiles.TryGetValue(strId, out file))
                return false;
            if (null != file)
                file.Dispose();
            _dictFiles.Remove(strId);
            return true;
        }

        public string GetFileName(string strId)
        {
            FileData file;
            if (!_dictFiles.TryGetValue(strId, out file))
                return null;
            return file.PhysicalName;
        }

        /// <summary>
        /// Returns true once Offset reaches Size, e.g. Size 100 after writes totalling 100 bytes. A
        /// file registered with size 0 counts as complete at once.
        /// </summary>
        public bool Complete(string strId)
        {
            FileData file;
            if (!_dictFiles.TryGetValue(strId, out file))
                return false;
            return file.Size == file.Offset;
        }

        protected Dictionary<string, FileData> _dictFiles = new Dictionary<string,FileData>();
    }
}
