/*
 * Carries what a file push needs (transfer request, local path and streaming info) and implements
 * IFilePusher by handing itself to the static FilePusher helpers, both to run the push and to open
 * the file stream.
 */
using System.IO;
using System.ServiceModel;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.FileManagement
{
    public class BaseFilePusher:IFilePusher
    {
        public string FilePath { get; }

        public IStreamingInfo StreamInfo { get; }

        public WcfFileTransferRequest FileInfo { get; }

        /// <summary>
        /// All three values are set once here; the get-only properties cannot change afterwards.
        /// </summary>
        public BaseFilePusher(WcfFileTransferRequest fileInfo, string filePath, IStreamingInfo streamInfo)
        {
            StreamInfo = streamInfo;
            FilePath = filePath;
            FileInfo = fileInfo;
        }

        public void Push()
        {
            FilePusher.ExecutePusher(this);
        }

        public Stream GetStream()
        {
            return FilePusher.GetFileStream(FilePath);
        }
    }
}
