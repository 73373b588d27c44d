using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Where the files that carry device data across a service join are kept.
    /// </summary>
    public static class ServiceJoinFileOps
    {
        private const string KIT_EXPORT_NO_POCKETS_FILE_NAME = "KitExportNoPockets.json";

        public static FileTypesLocator GetKitExportNoPocketsFileTypesLocator()
        {
            return new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.ServiceJoinExport, FileName = KIT_EXPORT_NO_POCKETS_FILE_NAME });
        }
    }
}
