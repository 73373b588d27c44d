using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ToolControlSystem.SerializationHelpers
{
    public static class StreamSaving
    {
        /// <summary>
        /// Zips the files, each under its own file name, into a stream positioned at its start.
        /// Files are read with write sharing, so the open log file can be included.
        /// </summary>
        public static Stream ZipFilesIntoStream(IEnumerable<string> filePaths)
        {
            var result = new MemoryStream();
            using (var zip = new ZipArchive(result, ZipArchiveMode.Create, true))
            {
                foreach (var filePath in filePaths)
                {
                    using (var source = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entry = zip.CreateEntry(Path.GetFileName(filePath)).Open())
                    {
                        source.CopyTo(entry);
                    }
                }
            }
            result.Position = 0;
            return result;
        }
    }
}
