/*
 * Writes battery state in one of two modes fixed by the constructor. Built with an EventLogInfo,
 * it replaces the whole battery table: it snapshots the current rows, deletes them all, re-adds
 * only batteries that are present and pass validation, and queues a pending battery update for the
 * device location. Built with a location id, it hands the whole list to the location-level state
 * update instead. Neither mode produces change events.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class BatteryUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.Device | ConditionLocations.DevicePage;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        /// <summary>
        /// True only for the EventLogInfo constructor. That constructor leaves mDeviceLocationId at
        /// 0 and the other constructor leaves mEventLogInfo null, so each mode must read only its
        /// own field.
        /// </summary>
        private readonly bool mIsDevice;
        private readonly List<WcfBattery> mBatteryStatuses;
        private List<WcfBattery> mPreviousItem;
        private readonly int mDeviceLocationId;
        private readonly EventLogInfo mEventLogInfo;

        public BatteryUpdater(List<WcfBattery> batteryStatuses, int deviceLocationId)
        {
            mIsDevice = false;
            mBatteryStatuses = batteryStatuses;
            mDeviceLocationId = deviceLocationId;
        }

        public BatteryUpdater(List<WcfBattery> batteryStatuses, EventLogInfo eventInfo)
        {
            mIsDevice = true;
            mEventLogInfo = eventInfo;
            mBatteryStatuses = batteryStatuses;
        }

        public string GetPreviousInfo()
        {
            if (mPreviousItem != null)
            {
                var sb = new StringBuilder();
                foreach (var entry in mPreviousItem)
                {
                    sb.AppendLine(entry.LogInfo());
                }

                return sb.ToString();
            }

            return "(Empty)";
        }

        public string GetUpdateInfo()
        {
            if (mBatteryStatuses != null)
            {
                var sb = new StringBuilder();
                foreach (var entry in mBatteryStatuses)
                {
                    sb.AppendLine(entry.LogInfo());
                }

                return sb.ToString();
            }

            return "(Empty)";
        }

        public string GetUpdateType()
        {
            return "BatteryUpdater";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return new List<WcfEventLog>();
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var dbUpdate = new BatteryDb(logInfo.DbConnection);
            var getter = new WcfBatteryGetter(logInfo.DbConnection);

            if (mIsDevice)
            {
                // The snapshot is taken before DeleteAll so that GetPreviousInfo can still report
                // the rows that were replaced. In location mode it stays null, and GetPreviousInfo
                // reports "(Empty)".
                mPreviousItem = getter.GetAll();
                dbUpdate.DeleteAll();
                // For example, three batteries where one is absent and one fails validation leave
                // a single stored row. The failing battery is logged as an error and does not
                // abort the update.
                foreach (var battery in mBatteryStatuses.Where(batt => batt.BatteryState.IsBatteryPresent()))
                {
                    var errors = WcfBatteryValidator.Validate(battery);
                    if (errors.Count == 0)
                    {
                        dbUpdate.Add(battery);
                    }
                    else
                    {
                        Log.Write(Log.Type.Error, $"Invalid connected battery: {string.Join(",", errors)}\n {battery.LogInfo()}");
                    }
                }

                // Queues one pending Battery update, stamped with the log time, for the device
                // location taken from the event info.
                new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.Battery, 0, logInfo.LogTime)
                {
                    LocationId = mEventLogInfo.DeviceLocationId
                });
            }
            else
            {
                dbUpdate.UpdateBatteryStatesForLocation(mDeviceLocationId, mBatteryStatuses);
            }
        }

        /// <summary>
        /// Validates every entry, including batteries that ManageUpdate would skip as not present.
        /// A null list yields no errors.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var retVal = new List<ValidationError>();
            if (mBatteryStatuses != null)
            {
                foreach (var entry in mBatteryStatuses)
                {
                    retVal.AddRange(WcfBatteryValidator.Validate(entry));
                }
            }

            return retVal;
        }
    }
}
