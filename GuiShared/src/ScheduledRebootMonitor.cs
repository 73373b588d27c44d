#nullable enable
using System;
using Common;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using GuiShared.Events;
using ToolControlSystem.Enums;
using Common.Timers;
using Database.Getters;
using Database;

namespace GuiShared
{
    /// <summary>
    /// Every 2min, if we've got a scheduled reboot time, check to see if it's time to reboot
    /// </summary>
    public class ScheduledRebootMonitor : IDisposable
    {
        /// <summary>
        /// The first check runs one day after start-up. Later checks run every two minutes.
        /// </summary>
        public ScheduledRebootMonitor(IDeviceInfoBase info)
        {
            mInfo = info;

            mRebootCheckTimer = new OneShotTimer(RebootCheck, REBOOT_CHECK_TIMER_INITIAL_MSECS);
            mRebootCheckTimer.Start();
        }

        public void Dispose()
        {
            if (mRebootCheckTimer is object)
            {
                mRebootCheckTimer.Dispose();
                mRebootCheckTimer = null;
            }
        }

        private void RebootCheck()
        {
            // The lock makes sure only one check runs at a time. The timer is stopped and then
            // restarted at the end of the check, so checks never overlap.
            lock (mRebootCheckTimerLock)
            {
                mRebootCheckTimer?.Stop();

                var msecs = REBOOT_CHECK_TIMER_INTERVAL_MSECS;

                try
                {
                    var scheduledRebootTimeMinutes = mInfo.DeviceConfig.RebootDayTimeMinutes;

                    if (scheduledRebootTimeMinutes.HasValue)
                    {
                        // compare against the current local day of week and time of day, measured in minutes into the week
                        var utcNow = DateTime.Now;
                        // The current time is turned into minutes into the week, on the same scale
                        // as RebootDayTimeMinutes, so the two can be compared directly.
                        var jsRebootMinutes = 
                            WcfConfig.RebootDayTimeToMinutes((int)utcNow.DayOfWeek, 
                            new TimeSpan(utcNow.Hour, utcNow.Minute, utcNow.Second)); // don't need the milliseconds

                        // Differences of more than half a week are wrapped backwards. For example,
                        // a schedule at 10000 minutes with the current time at 10 minutes gives a
                        // difference of 9990, which wraps to -90, meaning the reboot time was 90
                        // minutes ago.
                        int? diff = scheduledRebootTimeMinutes - jsRebootMinutes;
                        if (diff > 10080 * 0.5)
                        {
                            diff -= 10080;
                        }

                        // use 120mins as a significant tolerance here.  Most notably it needs to be less than half a week
                        // or else there will be ambiguity on when the minimal-offset reboot time should occur, e.g., twice per week (or never)
                        if (diff.GetValueOrDefault() < 0 && diff.GetValueOrDefault() > -120)
                        {
                            mInfo.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.Scheduled, nameof(ScheduledRebootMonitor)));
                            // After a reboot request, the next check is pushed out a full day, so
                            // the same window cannot trigger a second reboot.
                            msecs = REBOOT_CHECK_TIMER_INITIAL_MSECS;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                // The timer is restarted even after an exception, so one failed check does not
                // stop scheduled reboots. The null check covers a Dispose that ran during the
                // check.
                mRebootCheckTimer?.Start(msecs);
            }
        }

        private readonly IDeviceInfoBase mInfo;

        private OneShotTimer? mRebootCheckTimer;
        private const int REBOOT_CHECK_TIMER_INITIAL_MSECS = 24 * 60 * 60 * 1000;
        private const int REBOOT_CHECK_TIMER_INTERVAL_MSECS = 1 * 2 * 60 * 1000;
        private readonly object mRebootCheckTimerLock = new object();
    }
}
