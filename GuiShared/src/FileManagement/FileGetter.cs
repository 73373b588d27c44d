/*
 * Loads a file for an IFileGetter, either from local disk or from the service. Unless
 * ForceServiceUpdate is set, it reads the local file, hands the stream to getter.ProcessStream and
 * returns false. Otherwise, or when the local read fails and no override path was given, it copies
 * the service stream into memory, processes it, and can save it to the locator's path, returning
 * true. CleanupStaleFilesWithIndex deletes local files of the same type index.
 */
using Common;
using System;
using System.IO;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared.FileManagement
{
    public static class FileGetter
    {
        public static bool ExecuteGetter(IFileGetter getter, string filePathOverride = null)
        {
            // FileInfo is needed both to build the locator and to pull from the service.
            if (getter.FileInfo == null)
            {
                throw new ArgumentNullException("getter.FileInfo");
            }
            var filePath = filePathOverride;
            FileTypesLocator locator = null;
            // With ForceServiceUpdate an override path is ignored in favor of the locator path;
            // without it, the locator stays null whenever an override is given.
            if (getter.ForceServiceUpdate || string.IsNullOrWhiteSpace(filePath))
            {
                locator = new FileTypesLocator(getter.FileInfo);
                // A null FileName yields the directory itself, which File.Exists reports as
                // absent.
                filePath = Path.Combine(locator.Directory, locator.FileName ?? string.Empty);
            }
            // Returning false here means the local copy was used and the service was not
            // contacted.
            if (!getter.ForceServiceUpdate)
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read))
                        {
                            getter.ProcessStream(fs);
                            fs.Close();
                            return false;
                        }
                    }
                    catch (NotSupportedException e)
                    {
                        // With an override path this becomes UNEXPECTED_SERVICE_RESPONSE; without
                        // one, execution falls through to the service download.
                        Log.Write(Log.Type.ERROR, "Could not open " + filePath + ": " + e.Message);
                        if (!string.IsNullOrWhiteSpace(filePathOverride))
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.UNEXPECTED_SERVICE_RESPONSE, ConditionLocations.LOCAL_FILE_OPEN));
                        }
                    }
                    catch (Exception e)
                    {
                        // Other read or processing errors are only logged; an override path then
                        // fails below with BAD_FILE_PATH.
                        Log.Write(e);
                    }
                }
                // An override path is never replaced by a download, so the service branch is only
                // reached with a non-null locator.
                if (!string.IsNullOrWhiteSpace(filePathOverride))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.BAD_FILE_PATH, ConditionLocations.UNK_LOC));
                }
            }
            if (getter.StreamInfo?.StreamInterface != null)
            {
                var svcWrapper = new ServiceInterface.ServiceOperationWrapper(getter.StreamInfo as IDisplayManagerBase);
                svcWrapper.TryServiceOp_Exception(ConditionLocations.UNK_LOC, () =>
                {
                    // The getter's own stream wins; a null from GetStream falls back to
                    // PullFileFromService for the same FileInfo.
                    using (var stream = getter.GetStream() ?? getter.StreamInfo.PullFileFromService(getter.FileInfo))
                    {
                        using (var inMemoryStream = new MemoryStream())
                        {
                            int count;
                            // The whole download is copied in 1 MiB chunks into memory, so it can
                            // be processed and then rewound for saving.
                            byte[] buffer = new byte[1024 * 1024];
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                inMemoryStream.Write(buffer, 0, count);
                                inMemoryStream.Flush();
                            }
                            getter.ProcessStream(inMemoryStream);

                            try
                            {
                                // Cleanup runs only when the target directory already exists.
                                if (Directory.Exists(locator.Directory))
                                {
                                    getter.Cleanup();
                                }

                                // When LocalSaveOverride is true, the download is processed but
                                // not written to disk.
                                if (!getter.LocalSaveOverride)
                                {
                                    StreamToFile(inMemoryStream, locator, getter.ExtractFromZip);
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure in either cleanup or saving is reported as
                                // DOWNLOAD_SAVE_FAILED.
                                Log.Write(Log.Type.ERROR, $"Failed to save file: {e}");
                                throw new ToolControlException(new ConditionInfo(ConditionCodes.DOWNLOAD_SAVE_FAILED, ConditionLocations.UNK_LOC));
                            }
                            inMemoryStream.Close();
                        }
                    }
                }, throwIfNoInterface: false);

                // True means the file came through the service path rather than from disk.
                return true;
            }
            // Without a stream interface, and with no local file used, the caller gets
            // NO_SERVICE_CONNECTION.
            throw new ToolControlException(new ConditionInfo(ConditionCodes.NO_SERVICE_CONNECTION, ConditionLocations.UNK_LOC, GUIStrings.ServiceConnectionRequired));
        }

        private static void StreamToFile(Stream theStream, FileTypesLocator locator, bool extractFromZip = false)
        {
            // Reading and processing left the position at the end, so it is rewound before
            // FileReceiver pushes from the start.
            theStream.Seek(0, SeekOrigin.Begin);
            var theInfo = new FileTransferInfo(locator.FileName, locator.Directory, extractFromZip);
            var fileReceiver = new FileReceiver(theInfo, null, null, null);
            fileReceiver.Push(theStream);
        }

        public static void CleanupStaleFilesWithIndex(IFileGetter getter)
        {
            var locator = new FileTypesLocator(getter.FileInfo);
            // The pattern matches names starting with the index and a dash: for index 3, "3-a.bin"
            // matches but "30-a.bin" does not.
            string[] files = Directory.GetFiles(locator.Directory, $"{getter.FileInfo.TypeIndex}-*");
            foreach (string file in files)
            {
                try
                {
                    Log.Write("Deleting " + file);
                    // Each deletion is tried on its own; a failure is logged and the loop
                    // continues.
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }
        }
    }
}
