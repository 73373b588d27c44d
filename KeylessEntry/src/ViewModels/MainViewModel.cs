/*
 * Main window view model that creates and initializes the device info and keeps a five-entry
 * on-screen log. It subscribes to user scan and reinit events on that info. A reinit request
 * publishes a shutdown request whose completion callback, posted to the UI thread, disposes the
 * current info and builds a new one that reuses the program mutex. A badge scan command publishes
 * the typed text as an employee scan, which the scan handler then logs.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Avalonia.Threading;
using Common;
using GuiShared;
using GuiShared.Events;
using ToolControlSystem.Enums;

namespace KeylessEntry.ViewModels
{
    public class MainViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Replaced as a whole on reinit; the Info setter raises change notification so bindings
        /// follow the new instance.
        /// </summary>
        private AvaloniaDeviceInfo mInfo;
        private string mCreateBadgeScanData = String.Empty;
        private System.Windows.Input.ICommand mCreateBadgeScanCommand;
        private string mScreenLog = String.Empty;
        private int mScreenLogIndex = 0;
        private const int SCREEN_LOG_NUM_ENTRIES = 5;
        /// <summary>
        /// Ring buffer of the last five log lines; mScreenLogIndex is the slot the next entry is
        /// written to.
        /// </summary>
        private string[] mScreenLogEntries = new string[SCREEN_LOG_NUM_ENTRIES];

        public MainViewModel()
        {
            AddToScreenLog("App started");
            Log.Write("Application lifetime: " + (Avalonia.Application.Current?.ApplicationLifetime?.ToString() ?? "no app life time"));

            // First start passes no mutex; a reinit passes the one held by the previous info.
            CreateInfo(null);
        }

        private void CreateInfo(Mutex mutex)
        {
            Info = new DeviceInitializerKeylessEntry().CreateDevice(mutex, ApplicationTypes.Primary);
            // An Initialize failure is logged and shown but not rethrown, so the command and
            // subscriptions below are still set up and "Initialize complete" is still logged.
            try
            {
                AddToScreenLog("Initializing");
                Info.Initialize();
            }
            catch(Exception ex)
            {
                Log.Write(ex);
                AddToScreenLog(ex.Message);
            }
            AddToScreenLog("Initialize complete");

            CreateBadgeScanCommand = Info.CommandFactory.Create(x => CreateBadgeScanCommandExecute(), ToolControlSystem.Enums.ConditionLocations.MainViewModel_ScanBadge, HandlerType.Cancel);

            Info.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanEvent);
            Info.EventManager.GetEvent<WindowReinitializeRequestEvent>().Subscribe(OnReinitRequested);
        }

        private void DisposeInfo()
        {
            if (Info != null)
            {
                // Unsubscribed before Dispose so the old info's events no longer reach this view
                // model.
                Info.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanEvent);
                Info.EventManager.GetEvent<WindowReinitializeRequestEvent>().Unsubscribe(OnReinitRequested);
                Info.Dispose();
                Info = null;
            }
        }

        private void OnReinitRequested(ReinitCustomInfo info)
        {
            // Hard or soft restart is chosen from IsHardReinit, and the rebuild runs only from the
            // completion callback, posted to the Avalonia UI thread.
            Info.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(info.IsHardReinit ? ToolControlSystem.Enums.ShutdownTypes.HardRestart : ToolControlSystem.Enums.ShutdownTypes.SoftRestart, "MainWindow", info.IsHardReinit,
                () => Dispatcher.UIThread.Post(() =>
                {
                    // Read before DisposeInfo, which sets Info to null.
                    var mutex = Info?.ProgramMutex;
                    DisposeInfo();
                    CreateInfo(mutex);
                })));

        }

        private void OnUserScanEvent(UserScanData data)
        {
            AddToScreenLog("!!! RECEIVED EVENT " + data.ScanValue + "!!!");
        }

        public string CreateBadgeScanData
        {
            get => mCreateBadgeScanData;
            set
            {
                mCreateBadgeScanData = value;
                OnPropertyChanged(nameof(CreateBadgeScanData));
            }
        }

        public AvaloniaDeviceInfo Info
        {
            get => mInfo;
            private set
            {
                mInfo = value;
                OnPropertyChanged(nameof(Info));
            }
        }

        public string ScreenLog
        {
            get => mScreenLog;
            set
            {
                // Change notification is raised only when the text actually differs.
                if (mScreenLog != value)
                {
                    mScreenLog = value;
                    OnPropertyChanged(nameof(ScreenLog));
                }
            }
        }

        public System.Windows.Input.ICommand CreateBadgeScanCommand
        {
            get => mCreateBadgeScanCommand;
            private set
            {
                mCreateBadgeScanCommand = value;
                OnPropertyChanged(nameof(CreateBadgeScanCommand));
            }
        }


        private void AddToScreenLog(string content)
        {
            mScreenLogEntries[mScreenLogIndex] = $"{DateTime.UtcNow.ToLocalTime()}: {content}";

            var sb = new StringBuilder();
            // Walks backwards from the newest slot, wrapping from 0 to 4, so ScreenLog lists
            // newest first. Example: after two entries with index 1, slots go 1, 0, 4, 3, 2, and
            // the empty slots add blank lines.
            var index = mScreenLogIndex;
            for (int i = 0; i < SCREEN_LOG_NUM_ENTRIES; i++)
            {
                sb.AppendLine(mScreenLogEntries[index]);
                if (index == 0)
                {
                    index = SCREEN_LOG_NUM_ENTRIES - 1;
                }
                else
                {
                    index--;
                }
            }
            ScreenLog = sb.ToString();

            // Advanced after the text is built and wrapped from 5 to 0, so the sixth entry
            // overwrites the first.
            mScreenLogIndex++;
            if (mScreenLogIndex >= SCREEN_LOG_NUM_ENTRIES)
            {
                mScreenLogIndex = 0;
            }
        }

        private void CreateBadgeScanCommandExecute()
        {
            // The typed text goes out as an employee scan, and the field is cleared afterwards so
            // the input starts empty again.
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData(CreateBadgeScanData, UserScanSources.Employee, 0, false));
            CreateBadgeScanData = string.Empty;
        }
    }
}
