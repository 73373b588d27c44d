/*
 * Watches free space on the fixed drives of devices whose software controls the OS, logging drive
 * usage and warning the user when a drive runs low. Drive info is logged at construction and again
 * on each log rollover. Start subscribes to date changes and runs a background space check; each
 * date change repeats both the logging and the check. A check records a low-space event per low
 * drive and shows one error overlay listing all of them, replacing the previous check's overlay.
 * Dispose removes both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using ToolControlSystem.EventLog.Events.Device;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared.Device
{
    internal class DriveDiagnosticsMonitor : IDisposable
    {
        readonly IDeviceInfoBase mInfo;

        /// <summary>
        /// Threshold in bytes. Messages divide by 1e9, so it reads as 2.50 GB.
        /// </summary>
        private const long MIN_FREE_SPACE = 2500000000L;
        /// <summary>
        /// Serializes space checks, which can run at the same time from Start and from date-change
        /// tasks, so only one check at a time replaces the shared overlay field.
        /// </summary>
        readonly object mLock = new object();
        /// <summary>
        /// Overlay from the latest low-space check. It is cleared when that overlay closes or when
        /// the next check replaces it.
        /// </summary>
        ErrorMessageOverlayVM mLastOverlay = null;

        public DriveDiagnosticsMonitor(IDeviceInfoBase info)
        {
            mInfo = info;
            // Subscribing here rather than in Start means rollovers are logged even before Start
            // is called.
            Log.LogRolloverEvent += OnLogRollover;
            LogDriveInfo();
        }

        public void Start()
        {
            mInfo.EventManager.GetEvent<ToolControlSystem.Events.DateChangedEvent>().Subscribe(OnDateChanged);
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(CheckDriveSpace);
        }

        public void Dispose()
        {
            mInfo.EventManager.GetEvent<ToolControlSystem.Events.DateChangedEvent>().Unsubscribe(OnDateChanged);
            Log.LogRolloverEvent -= OnLogRollover;
        }

        private void OnLogRollover()
        {
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(LogDriveInfo);
        }

        private void LogDriveInfo()
        {
            try
            {
                // KeylessEntry is reported as running on Linux and is skipped; any other type is
                // skipped unless its software controls the OS.
                if (mInfo.GuiType == GuiTypes.KeylessEntry)
                {
                    Log.Write($"Drive Info not available from Linux OS (GuiType {mInfo.GuiType})");
                }
                else if (!mInfo.GuiType.DoesGuiTypeSoftwareControlOS())
                {
                    Log.Write($"Drive Info not available for GuiType {mInfo.GuiType}");
                }
                else
                {
                    // One line per fixed drive showing free and total bytes and a percentage. For
                    // example, 50,000,000,000 free of 200,000,000,000 shows 25.0%.
                    Log.Write(string.Join("\n",
                        DriveInfo.GetDrives().Where(di => di.DriveType == DriveType.Fixed)
                            .Select(di =>
                                $"{di.Name} ({di.VolumeLabel}) space available {di.AvailableFreeSpace}/{di.TotalSize} {((double)di.AvailableFreeSpace / di.TotalSize) * 100.0:0.0}%"))
                    );
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed because this runs from the constructor and from
                // background tasks.
                Log.Write(Log.Type.ERROR, $"Failed to get DriveInfo: {ex}");
            }
        }

        private void OnDateChanged(object obj)
        {
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                LogDriveInfo();
                CheckDriveSpace();
            });
        }

        private void CheckDriveSpace()
        {
            // Same eligibility as LogDriveInfo: types that control the OS, except KeylessEntry.
            if (mInfo.GuiType.DoesGuiTypeSoftwareControlOS() && mInfo.GuiType != GuiTypes.KeylessEntry)
            {
                lock (mLock)
                {
                    var drives = DriveInfo.GetDrives().Where(di => di.DriveType == DriveType.Fixed);
                    var badDrives = new List<string>();
                    foreach (var drive in drives)
                    {
                        // Low means at or below the threshold, so a drive with exactly
                        // 2,500,000,000 bytes free is reported.
                        if (drive.AvailableFreeSpace <= MIN_FREE_SPACE)
                        {
                            badDrives.Add($"{drive.Name} ({drive.VolumeLabel}) space available {drive.AvailableFreeSpace / 1e9:0.00} GB");

                            try
                            {
                                // A failed event-log save is only logged, so the remaining drives
                                // and the overlay are still handled.
                                mInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DeviceLowDriveSpaceDetected(mInfo.EventInfo, $"{drive.Name} {drive.AvailableFreeSpace / 1e9:0.00} GB ({drive.VolumeLabel})"));
                            }
                            catch (Exception ex) { Log.Write(ex); }
                        }
                    }

                    try
                    {
                        // The previous overlay is cancelled on every check, even when no drive is
                        // low now, so a warning disappears once space has been freed.
                        mLastOverlay?.HardCancel(OverlayFinishTypes.None);
                        mLastOverlay = null;
                    }
                    catch (Exception ex) { Log.Write(ex); }

                    if (badDrives.Count > 0)
                    {
                        // The close callback clears the field so a dismissed overlay is not
                        // cancelled again by a later check.
                        mLastOverlay = new ErrorMessageOverlayVM(new ConditionInfo(ConditionCodes.ManualInputNotAvailable,
                            ConditionLocations.DriveDiagnosticsMonitor, string.Join(Environment.NewLine, badDrives) + Environment.NewLine + GUIStrings.ContactTechSupport),
                            mInfo, () => mLastOverlay = null);
                        mLastOverlay.Launch();
                    }
                }
            }

        }
    }
}
