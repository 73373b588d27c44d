/*
 * Holds where a received file goes and whether it is unpacked from a zip; the constructor rejects
 * names that carry directory parts.
 */
using System;
using System.IO;

namespace ToolControlSystem.FileTransfer
{
    public class FileTransferInfo
    {
        public string FileName { get; }
        public string FileDirectoryPath { get; }
        public int TimeoutMillisecs { get; }
        public bool ExtractFromZip { get; }

        public FileTransferInfo(string fileName, string directoryPath, bool extractFromZip = false, int timeoutMillisecs = 300300)
        {
            // Path.GetFileName drops any directory part, so "sub\a.txt" differs from its result
            // and throws; a null name passes, since both sides are null.
            if(fileName != Path.GetFileName(fileName))
                throw new ArgumentException("Improperly formed filename");

            FileName = fileName;
            FileDirectoryPath = directoryPath;
            ExtractFromZip = extractFromZip;
            TimeoutMillisecs = timeoutMillisecs;
        }
    }
}
