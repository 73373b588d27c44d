using ToolControlSystem;
using System.Collections.Generic;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Class to manage online/offline changes for devices
    /// </summary>
    public class DeviceOnlineUpdater : IDbUpdateManager
    {
        /// <summary>
        /// Records a device going online or offline as the Offline status of that device's tool.
        /// </summary>
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ServiceDeviceOnlineUpdate;

        /// <summary>
        /// Get the list of recorded events.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        private readonly string mDeviceSerialNumber;
        private readonly bool mIsOnline;
        private readonly bool mUseDbIdentity;

        // CTOR
        public DeviceOnlineUpdater(string deviceSerialNumber, bool isOnline, bool useDbIdentity = false)
        {
            mDeviceSerialNumber = deviceSerialNumber;
            mIsOnline = isOnline;
            mUseDbIdentity = useDbIdentity;
        }

        ///<summary>
        /// GetUpdateType: return the update class type name
        ///</summary>
        public string GetUpdateType()
        {
            return nameof(DeviceOnlineUpdater);
        }

        /// <summary>
        /// Return information about the DeviceOnlineUpdate for logging purposes
        /// </summary>
        public string GetUpdateInfo()
        {
            return "Device " + mDeviceSerialNumber + " is " + (mIsOnline ? "Online" : "Offline");
        }

        /// <summary>
        /// DeviceOnlineUpdater does not have previous data
        /// </summary>
        public string GetPreviousInfo()
        {
            // This returns null, where the other managers return an empty string or the empty-item
            // marker.
            return null;
        }

        /// <summary>
        /// Validate that this device online update fits all data constraints
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // nothing to validate
            return new List<ValidationError>(0);
        }

        /// <summary>
        /// Log all pertinent changes from this DeviceOnline update.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // nothing to log
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Sets or clears the offline status of the device's tool
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            var toolStatusDb = new ToolStatusDb(logInfo.DbConnection);
            // If the device is unknown, or it has no ToolId, this throws. The online state of a
            // device can only be recorded once it is registered with a tool.
            var currentDevice = new WcfDeviceGetter(logInfo.DbConnection).GetByPrimaryKey(mDeviceSerialNumber);
            // The same status object serves both branches. For a delete, only the tool and status
            // identify the row; the log time carries no meaning there.
            var offlineToolStatus = new WcfToolStatus(currentDevice.ToolId.Value, StatusId.Offline, logInfo.LogTime);
            if (mIsOnline)
            {
                toolStatusDb.Delete(offlineToolStatus);
            }
            else
            {
                var previousDeviceRel = new WcfToolStatusGetter(logInfo.DbConnection).GetByToolIdAndStatusId(offlineToolStatus.ToolID, offlineToolStatus.StatusID);
                // The status is added only when none exists, so repeated offline reports do not
                // create duplicate rows.
                if (previousDeviceRel == null)
                {
                    toolStatusDb.Add(offlineToolStatus);
                }
            }
        }
    }
}
