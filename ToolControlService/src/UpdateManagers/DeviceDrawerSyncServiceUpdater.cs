/*
 * Handles a drawer sync from a device: DeviceDrawerSyncUpdater applies it through the base flow,
 * clients get a DeviceDrawerSyncCallback, and no pending entry is created. After the callbacks are
 * queued, PerformSpecialTasks also writes or removes that device's drawer data through
 * DrawerDataFileMgr.
 */
using Database.ChangeLogging;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;
using ToolControlService.FileManagement;

namespace ToolControlService.UpdateManagers
{
  public class DeviceDrawerSyncServiceUpdater : AbstractServiceUpdater
  {
    private readonly WcfDeviceDrawerSyncInfo mUpdate;
    private readonly string mSerialNumber;

    public DeviceDrawerSyncServiceUpdater( WcfDeviceDrawerSyncInfo update, string serialNumber) 
        : base(new DeviceDrawerSyncUpdater(update, true))
    {
        mUpdate = update;
        mSerialNumber = serialNumber;
    }

    protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
    {
        var dbConnection = info.DbConnection;
        // A null, empty or whitespace serial number skips the drawer data work, while the database
        // sync has already run in the base flow.
        if (!string.IsNullOrWhiteSpace(mSerialNumber))
        {
            // When drawer data is present it is written for this device; when it is null, the data
            // for the named drawer on this device is deleted.
            if (mUpdate.DrawerData != null)
            {
                new DrawerDataFileMgr(dbConnection).UpdateForDevice(mUpdate.DrawerData, mSerialNumber);
            }
            else
            {
                new DrawerDataFileMgr(dbConnection).DeleteForDevice(mUpdate.Drawer, mSerialNumber);
            }
        }

        base.PerformSpecialTasks(eventAggregator, info);
    }

    //==========================================================================================
    protected override ICallbackUpdate GetPrimaryCallback()
    {
      return new DeviceDrawerSyncCallback(mUpdate);
    }

    //==========================================================================================
    protected override WcfPendingUpdate GetPendingUpdate(System.DateTime updateTime)
    {
      return null;
    }
  }
}
