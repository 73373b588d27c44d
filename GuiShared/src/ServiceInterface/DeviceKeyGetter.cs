/*
 * Manages a locally stored registration file of one fixed file type: downloading it from the
 * service when it is not already on disk, and deleting it. Both operations resolve the same path
 * through FileTypesLocator, and both log unexpected exceptions and turn them into a
 * ToolControlException with EXCEPTION_THROWN.
 */
using Common;
using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    public class DeviceKeyGetter
    {
        private const FileTypes mType = FileTypes.SAVED_REGISTRATION_INFO;

        public static void DownloadFromService(IStreamingInfo streamInfo)
        {
            try
            {
                // An existing file is never refreshed; call Delete first to force a new download.
                if (System.IO.File.Exists(GetFilePath()))
                {
                    Log.Write("Already exists");
                    return;
                }

                Log.Write("Downloading");

                DeviceFileTransferrer.PerformFileTransferRequest(GetRequest(true), streamInfo);
            }
            catch (ToolControlException)
            {
                // A ToolControlException passes through unchanged so its original condition is
                // kept.
                throw;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.EXCEPTION_THROWN, ConditionLocations.DEVICE_NETWORK_KEY_DOWNLOAD_GETTER_DOWNLOAD_FROM_SERVICE));
            }
        }

        public static void Delete()
        {
            try
            {
                // File.Delete does not throw when the file is absent, so deleting twice succeeds;
                // other I/O errors are wrapped.
                System.IO.File.Delete(GetFilePath());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.EXCEPTION_THROWN, ConditionLocations.DEVICE_NETWORK_KEY_DOWNLOAD_GETTER_DELETE));
            }
        }

        private static string GetFilePath()
        {

            return new FileTypesLocator(mType, false).FullPath;
        }

        /// <summary>
        /// Only called with true in this class, so every request built here asks for a download
        /// from the service.
        /// </summary>
        private static WcfFileTransferRequest GetRequest(bool downloadFromService = false)
        {
            return new WcfFileTransferRequest() { Type = mType, DownloadFromService = downloadFromService };
        }
    }
}
