/*
 * Writes an incoming stream to disk, using the directory and name held in a FileTransferInfo,
 * either as one file or by unpacking it as a zip archive. Push is the entry point: it calls the
 * optional pre-hook, saves, then calls the optional post-hook even when saving throws. In zip mode
 * the optional validate hook sees every entry name before any entry is written, and each entry's
 * resolved path must stay inside the target directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace ToolControlSystem.FileTransfer
{
    public class FileReceiver
    {
        private readonly Action<FileTransferInfo> mPreHook;
        private readonly Action<FileTransferInfo, Stream> mPostHook;
        private readonly Action<IEnumerable<string>> mZipValidate;

        public FileTransferInfo Info { get; }
        public IEnumerable<string> ExtractedFileList { get; private set; }

        public FileReceiver(FileTransferInfo info, Action<FileTransferInfo> prehook = null, Action<FileTransferInfo, Stream> posthook = null, Action<IEnumerable<string>> zipValidateHook = null)
        {
            Info = info;
            mPostHook = posthook;
            mPreHook = prehook;
            mZipValidate = zipValidateHook;
        }

        public void Push(Stream data)
        {
            // The pre-hook runs outside the try, so if it throws, nothing is saved and the
            // post-hook is not called.
            mPreHook?.Invoke(Info);
            try
            {
                if(Info.ExtractFromZip)
                    SaveStreamAsZipAndExtract(data);
                else
                    SaveStreamSimple(data);
            }
            finally
            {
                mPostHook?.Invoke(Info, data);
            }
        }

        private void SaveStreamSimple(Stream data)
        {
            //Make sure the directory exists
            CheckTargetDirectory(Info.FileDirectoryPath);

            // FileMode.Create overwrites any existing file of the same name.
            SaveStreamAsync(data, Path.Combine(Info.FileDirectoryPath, Info.FileName));
        }

        private void SaveStreamAsZipAndExtract(Stream data)
        {
            CheckTargetDirectory(Info.FileDirectoryPath);

            string baseDirectory = Path.GetFullPath(Info.FileDirectoryPath);
            // The trailing separator makes the prefix check below reject sibling folders, such as
            // "target2" when the base is "target".
            if(!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirectory += Path.DirectorySeparatorChar;

            using(var zip = new ZipArchive(data, ZipArchiveMode.Read))
            {
                // Runs before any entry is extracted, so a hook that throws rejects the whole
                // archive with nothing written.
                mZipValidate?.Invoke(zip.Entries.Select(ze => ze.FullName));

                foreach(var entry in zip.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry such as "../x.txt" resolves
                    // outside baseDirectory and throws; entries extracted before it stay on disk.
                    string destPath = Path.GetFullPath(Path.Combine(Info.FileDirectoryPath, entry.FullName));
                    if(!destPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Zip entry is outside of the target directory: " + entry.FullName);
                    // Cutting the entry's file name off gives its folder; a folder entry has an
                    // empty Name, so its whole path is created.
                    CheckTargetDirectory(destPath.Substring(0, destPath.Length - entry.Name.Length));

                    //Folders are contained with filenames to preserve the heirachy.
                    //If it has a filename add the file. Otherwise it's a folder and was just used to create it if necessary.
                    if(!string.IsNullOrEmpty(entry.Name))
                        entry.ExtractToFile(destPath, true);
                }
            }
        }

        private void CheckTargetDirectory(string directoryPath)
        {
            //Check if the directory exists and create it if it doesn't.
            if(!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        private void SaveStreamAsync(Stream data, string filePath)
        {
            // Runs the copy on a task and blocks until it finishes, so the call is synchronous; a
            // failure surfaces from Wait as an AggregateException.
            Task<bool> t = new Task<bool>(() => SaveStream(data, filePath));
            t.Start();
            t.Wait();
        }
        
        private static bool SaveStream(Stream data, string filePath)
        {
            using(var file = new FileStream(filePath, FileMode.Create))
            {
                data.CopyTo(file);
            }
            return true;
        }
    }
}
