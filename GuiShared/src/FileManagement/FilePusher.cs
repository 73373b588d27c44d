/*
 * ExecutePusher logs, then uploads a pusher's file through StreamInfo.PushFileToService inside
 * ServiceOperationWrapper.FaultExceptionToToolControlWrapper, passing the GetStream delegate.
 * GetFileStream opens a file read-only while allowing other readers. ImagePusher only supplies
 * image transfer info to the base pusher.
 */
using Common;
using System.IO;
using ToolControlSystem.Interfaces;

namespace GuiShared.FileManagement
{
    public static class FilePusher
    {
        public static void ExecutePusher(IFilePusher pusher)
        {
            ServiceInterface.ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
            {
                Log.Write("Pushing " + pusher.FilePath + " to service for " + pusher.FileInfo.LogInfo());
                pusher.StreamInfo.PushFileToService(pusher.FileInfo, pusher.GetStream);
            });
        }

        public static Stream GetFileStream(string filePath)
        {
            return File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }

    public class ImagePusher : BaseFilePusher
    {
        public ImagePusher(IImagePusherInfo item, string filePath, IStreamingInfo streamInfo) : base(item.GetImageFileTransferInfo(), filePath, streamInfo)
        {
        }
    }
}
