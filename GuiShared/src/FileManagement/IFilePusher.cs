using System.IO;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.FileManagement
{
    /// <summary>
    /// A local file that FilePusher uploads to the service.
    /// </summary>
    public interface IFilePusher
    {
        string FilePath { get; }
        IStreamingInfo StreamInfo { get; }
        WcfFileTransferRequest FileInfo { get; }
        Stream GetStream();
    }
}
