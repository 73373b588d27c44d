/*
 * Stores one device's drawer data by implementing IServiceUpdateManager directly, without the
 * shared base flow. ManageUpdate hands the data and the device serial number to DrawerDataFileMgr,
 * using the connection carried in logInfo, and does nothing else. It writes no change logs,
 * pending updates or callbacks, so Callbacks stays empty. Validation always returns an empty list
 * and GeneratesDevicePendingUpdates is false.
 */
using System.Collections.Generic;
using Database.ChangeLogging;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlService.FileManagement;

namespace ToolControlService.UpdateManagers
{
  public class DeviceDrawerDataServiceUpdater : IServiceUpdateManager
  {
    private readonly WcfDrawerData mUpdate;
    private readonly string mSerialNumber;

    /// <summary>
    /// Never added to in this class, so callers always see an empty list.
    /// </summary>
    public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

    //==========================================================================================
    public DeviceDrawerDataServiceUpdater(WcfDrawerData update, string serialNumber)
    {
        mUpdate = update;
        mSerialNumber = serialNumber;
    }

    //==========================================================================================
    public bool AlwaysWriteLogs
    {
        get { return true; }
    }

    //==========================================================================================
    public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
    {
        // The serial number selects which device's drawer data the file manager writes.
        new DrawerDataFileMgr(logInfo.DbConnection).UpdateForDevice(mUpdate, mSerialNumber);
    }

    //==========================================================================================
    public string GetUpdateType() => "PocketSignatureServiceUpdater";

    //==========================================================================================
    public string GetUpdateInfo() => mUpdate.LogInfo();
    /// <summary>
    /// No earlier drawer data is read, so the logged before-value is empty.
    /// </summary>
    public string GetPreviousInfo() => string.Empty;

    //==========================================================================================
    public List<ValidationError> Validate(LogInfo logInfo)
    {
        return new List<ValidationError>();
    }

    //==========================================================================================
    public virtual bool GeneratesDevicePendingUpdates { get { return false; } }
  }
}
