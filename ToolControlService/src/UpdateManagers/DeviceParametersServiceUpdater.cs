/*
 * Stores one device's parameter list by implementing IServiceUpdateManager directly. ManageUpdate
 * passes the list and the serial number to DeviceParametersFileMgr, using the connection in
 * logInfo. It creates no change logs, pending updates or callbacks, validation always returns an
 * empty list, and GeneratesDevicePendingUpdates is false. Update info joins each parameter's
 * LogInfo with bare commas, so an empty list gives an empty string.
 */
using System.Collections.Generic;
using Database.ChangeLogging;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;
using System.Linq;
using ToolControlService.FileManagement;

namespace ToolControlService.UpdateManagers
{
  public class DeviceParametersServiceUpdater : IServiceUpdateManager
  {
    private readonly List<WcfParameter> mUpdate;
    private readonly string mSerialNumber;

    /// <summary>
    /// Never added to in this class, so callers always see an empty list.
    /// </summary>
    public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

    //==========================================================================================
    public DeviceParametersServiceUpdater(List<WcfParameter> update, string serialNumber)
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
        // The whole list is handed over in one call for the device named by the serial number.
        new DeviceParametersFileMgr(logInfo.DbConnection).UpdateForDevice(mUpdate, mSerialNumber);
    }

    //==========================================================================================
    public string GetUpdateType() => "DeviceParametersServiceUpdater";

    //==========================================================================================
    public string GetUpdateInfo() => string.Join(",", mUpdate.Select(u => u.LogInfo()));
    /// <summary>
    /// No earlier parameter values are read, so the logged before-value is empty.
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
