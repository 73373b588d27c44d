/*
 * Runs a grace timer for each device, keyed by serial number. An offline report starts the timer,
 * and a later status change for the same device cancels it. If the timer fires first, the device
 * is read from the database and an Offline status check-in is reported for its tool. The timer map
 * is only touched under one lock, while the database read and the report run outside it.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Timers;
using Database;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    /// <summary>
    /// Watches devices that lose their service connection. A device still offline when its grace
    /// period ends gets an Offline status check-in for its tool reported, which stores it, shows it
    /// to the admins and sends the notifications set up for that status.
    /// </summary>
    public class DeviceOnlineManager : IDisposable
    {
        /// <summary>
        /// 300000 ms is five minutes: a device that drops at 10:00 and is back by 10:04 produces no
        /// check-in, but one still offline at 10:05 does.
        /// </summary>
        private const int OFFLINE_GRACE_MILLISECONDS = 300000;

        private readonly IServiceInfo mServiceInfo;
        private readonly IReportEventLog mEventLogReporter;
        private readonly Dictionary<string, OneShotTimer> mOfflineTimers = new Dictionary<string, OneShotTimer>();
        private readonly object mLockObject = new object();

        public DeviceOnlineManager(IServiceInfo serviceInfo, IReportEventLog eventLogReporter)
        {
            mServiceInfo = serviceInfo;
            mEventLogReporter = eventLogReporter;
        }

        /// <summary>
        /// At service start every active device counts as offline until it connects again.
        /// </summary>
        public void DeviceOnlineStatusChange(string serialNumber, bool isOnline, bool isServiceStartup)
        {
            lock (mLockObject)
            {
                // Stopping the old timer first means a repeated offline report restarts the full
                // grace period, and an online report simply cancels it.
                StopTimer(serialNumber);
                if (isOnline)
                {
                    return;
                }
                Log.Write($"Device {serialNumber} offline{(isServiceStartup ? " at service start" : string.Empty)}");
                // The timer passes itself to the callback, so the expiry can tell whether it is
                // still the current timer for this device.
                var timer = new OneShotTimer(t => OnOfflineGraceExpired(serialNumber, t), OFFLINE_GRACE_MILLISECONDS);
                mOfflineTimers[serialNumber] = timer;
                timer.Start();
            }
        }

        public void Dispose()
        {
            lock (mLockObject)
            {
                foreach (var timer in mOfflineTimers.Values)
                {
                    timer.Dispose();
                }
                mOfflineTimers.Clear();
            }
        }

        private void StopTimer(string serialNumber)
        {
            if (mOfflineTimers.TryGetValue(serialNumber, out var timer))
            {
                timer.Dispose();
                mOfflineTimers.Remove(serialNumber);
            }
        }

        private void OnOfflineGraceExpired(string serialNumber, AbstractTimer expiredTimer)
        {
            lock (mLockObject)
            {
                // Another timer, or none, when the device came back in the meantime.
                if (!mOfflineTimers.TryGetValue(serialNumber, out var timer) || timer != expiredTimer)
                {
                    return;
                }
                // The expired timer is removed under the lock, so a later status change starts a
                // new timer instead of stopping this one.
                StopTimer(serialNumber);
            }
            try
            {
                WcfDevice device;
                // The database work runs outside the lock, so a slow query does not hold up status
                // changes for other devices.
                using (var conn = DalFactory.GetDbConnection(mServiceInfo.DbConnectionString))
                {
                    conn.Open();
                    device = new WcfDeviceGetter(conn).GetByPrimaryKey(serialNumber);
                }
                // A device missing from the database, or one with no tool assigned, gets no
                // check-in.
                if (device?.ToolId == null)
                {
                    return;
                }
                mEventLogReporter.ReportEventLogs(new List<WcfEventLog>
                {
                    new WcfEventLog
                    {
                        // EventTime is when the grace period ended, not when the device went
                        // offline; both location fields take the device's inventory location.
                        Action = LogActions.Toolcheckin,
                        EventTime = DateTime.UtcNow,
                        ToolId = device.ToolId,
                        DeviceID = device.InventoryLocationId,
                        LocationSourceID = device.InventoryLocationId,
                        DataType = EventLogDataTypes.StatusType,
                        DataIDIs = StatusId.Offline
                    }
                });
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, because the timer callback is the only caller
                // and nothing waits for the result.
                Log.Write(e);
            }
        }
    }
}
