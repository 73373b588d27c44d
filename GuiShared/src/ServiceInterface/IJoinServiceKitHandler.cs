using System.Data.Common;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Keeps a device's kits across a merge join: they are written to file before the database is
    /// remapped and cleared, then imported again once the service data is in.
    /// </summary>
    public interface IJoinServiceKitHandler
    {
        void ExportKitsToFile(DbConnection dbConnection, int joiningEmployeeId, IUserDefinedFieldCacheProvider udfCache, bool isMerging);
        void UpdateInfo(WcfDeviceJoinServiceInfo joinServiceInfo, IDeviceService deviceService, IFileStreamService streamService);
        void ReimportNoPocketsKitsFromFile(FileTypesLocator locator);
        void ReimportKitsInPocketsFromFile(FileTypesLocator locator, DbConnection dbConnection);
    }
}
