/*
 * Marks a device online or offline through DeviceOnlineUpdater and then sends clients that
 * device's current tool statuses. ManageUpdate stores logInfo before running the base flow because
 * GetPrimaryCallback, called from inside that flow, needs its connection. No pending entry is
 * created.
 */
using System;
using Database.ChangeLogging;
using Common;
using Common.EventAggregator;
using Database.Getters;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
    public class DeviceOnlineServiceUpdater : AbstractServiceUpdater
    {
        private readonly string mDeviceSerialNumber;
        /// <summary>
        /// Null until ManageUpdate runs; it is the only source of a connection for
        /// GetPrimaryCallback.
        /// </summary>
        private LogInfo mLogInfo;

        //==========================================================================================
        public DeviceOnlineServiceUpdater(string deviceSerialNumber, bool isOnline) : base(new DeviceOnlineUpdater(deviceSerialNumber, isOnline)) { mDeviceSerialNumber = deviceSerialNumber; }

        //==========================================================================================
        protected override ICallbackUpdate GetPrimaryCallback()
        {
            // Without a stored logInfo there is no connection to query, so no status callback is
            // queued.
            if(mLogInfo == null) { return null; }

            // The device row is found by serial number, and its ToolId names the tool whose
            // statuses are read, after the online change has already been applied.
            var deviceId = new WcfDeviceGetter(mLogInfo.DbConnection).GetByPrimaryKey(mDeviceSerialNumber).ToolId.Value;
            var statuses = new WcfToolStatusGetter(mLogInfo.DbConnection).FilterByToolId(deviceId).ToArray();
            var update = new WcfToolUpdate()
            {
                ToolID = deviceId,
                ToolStatuses = statuses
            };
            return new ToolUpdateCallback(update);
        }

        //==========================================================================================
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) { return null; }

        //==========================================================================================
        public override void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            mLogInfo = logInfo;
            base.ManageUpdate(logInfo, eventAggregator);
        }
    }
}
