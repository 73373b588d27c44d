using System;
using System.IO;
using Common;
using Common.EventAggregator;
using GuiShared.FileManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Carries out one file transfer request: a download is pulled from the service into the
    /// file's local place, an upload pushes the local file to the service.
    /// </summary>
    public static class DeviceFileTransferrer
    {
        /// <summary>
        /// Returns what to publish once the request is done, or null when nothing needs to know.
        /// An upload of a file that is not there throws FileNotFoundException.
        /// </summary>
        public static Action<IEventAggregator> PerformFileTransferRequest(WcfFileTransferRequest request, IStreamingInfo streamInfo)
        {
            var locator = new FileTypesLocator(request, null, false);

            if (request.DownloadFromService)
            {
                Log.Write("Downloading " + request.LogInfo());
                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                {
                    using (var stream = streamInfo.PullFileFromService(request))
                    {
                        new FileReceiver(new FileTransferInfo(locator.FileName, locator.Directory)).Push(stream);
                    }
                });

                // The badge reader re-reads its format file when told it has arrived.
                if (request.Type == FileTypes.BadgeScannerFormat)
                {
                    return events => events.GetEvent<Events.BadgeFormatFileDownloaded>().Publish(null);
                }

                return null;
            }

            if (!File.Exists(locator.FullPath))
            {
                throw new FileNotFoundException("File to upload not found", locator.FullPath);
            }

            Log.Write("Uploading " + locator.FullPath + " for " + request.LogInfo());
            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                streamInfo.PushFileToService(request, () => FilePusher.GetFileStream(locator.FullPath)));
            return null;
        }
    }
}
