using System.IO;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.FileManagement
{
    /// <summary>
    /// A file that FileGetter loads from its local copy or from the service and hands to
    /// ProcessStream.
    /// </summary>
    public interface IFileGetter
    {
        IStreamingInfo StreamInfo { get; }
        WcfFileTransferRequest FileInfo { get; }
        bool ForceServiceUpdate { get; }
        bool LocalSaveOverride { get; }
        bool ExtractFromZip { get; }

        /// <summary>
        /// Null lets FileGetter pull the file through StreamInfo.
        /// </summary>
        Stream GetStream();
        void ProcessStream(Stream theStream);
        void Cleanup();
    }
}
