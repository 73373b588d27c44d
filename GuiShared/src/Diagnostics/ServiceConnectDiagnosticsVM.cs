/*
 * Shows service-connection diagnostics as a list of test monitors pushed in from elsewhere. On
 * Activate it publishes a ServiceDiagnosticsRequestEvent that carries its OnStatusUpdated
 * callback, and on finishing it publishes the same event with a null callback. Each incoming
 * monitor is appended to the list. A TestStartSentinel update clears the list first and, when an
 * embedded display exists, becomes the tracked monitor whose OnFinishedEvent sends a result to
 * that display. Retry, from the menu or the display, publishes a ServiceConnectionPulseEvent.
 */
using System;
using System.Linq;
using System.Windows.Input;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Diagnostics
{
    public class ServiceConnectDiagnosticsVM : AbstractDiagnosticsVM
    {
        /// <summary>
        /// Values start at 1 and each is cast to int as the monitor Key; OnStatusUpdated matches
        /// Key against TestStartSentinel to spot the start of a run.
        /// </summary>
        public enum DiagnosticTests
        {
            TestStartSentinel = 1,
            ChannelCreate,
            TimeSync,
            TcpPing,
            Ping,
            ServiceConnect,
            SoftwareDownload,
            TestInfo,
        }

        private readonly Action<object> mCallback;
        private readonly Action mSettingsCallback;
        private readonly ToolStatuses mTargetStatus;
        private DiagnosticTestMonitor mTestMonitor;
        /// <summary>
        /// The location argument is used only by the sentinel, and details only as the TestInfo
        /// display name. TimeSync gets a monitor whose state is set explicitly, Ping failures show
        /// as warnings, and TestInfo is info-only. Any other value throws.
        /// </summary>
        public static DiagnosticTestMonitor TestMonitorFactory(DiagnosticTests test, ConditionLocations location, string details = null)
        {
            switch(test)
            {
                case DiagnosticTests.TestStartSentinel:
                    // The sentinel's name embeds the local creation time in long-time format, so
                    // each run's heading differs.
                    return new DiagnosticTestMonitor((int)test, $"{ToolControlSystem.LocalizedText.GUIStrings.Diagnostics} - {ToolControlSystem.LocalizedText.GUIStrings.Start} {DateTime.Now:T}", location);
                case DiagnosticTests.ChannelCreate:
                    return new DiagnosticTestMonitor((int)test, $"{ToolControlSystem.LocalizedText.GUIStrings.ServiceConnection}{": "}{ToolControlSystem.LocalizedText.GUIStrings.Create}", ConditionLocations.SERVICE_CHANNEL_CREATE);
                case DiagnosticTests.TimeSync:
                    return new DiagnosticsCustomCurrentStateTestMonitor((int)test, ToolControlSystem.LocalizedText.GUIStrings.TimeSync, ConditionLocations.CERTIFICATE_TIME_CHECK);
                case DiagnosticTests.TcpPing:
                    return new DiagnosticTestMonitor((int)test, "TCP Ping", ConditionLocations.TCP_PING_TEST);
                case DiagnosticTests.Ping:
                    return new DiagnosticTestMonitor((int)test, "PING", ConditionLocations.ICMP_PING_TEST, true);
                case DiagnosticTests.ServiceConnect:
                    return new DiagnosticTestMonitor((int)test, ToolControlSystem.LocalizedText.GUIStrings.ServiceConnection, ConditionLocations.SERVICE_RSP_TEST);
                case DiagnosticTests.SoftwareDownload:
                    return new DiagnosticTestMonitor((int)test, ToolControlSystem.LocalizedText.GUIStrings.SoftwareUpdate, ConditionLocations.SOFTWARE_UPDATE_TEST);
                case DiagnosticTests.TestInfo:
                    return new DiagnosticTestMonitor((int)test, details, ConditionLocations.SERVICE_TEST_INFO, false, true);
                default:
                    throw new NotImplementedException(test.ToString());
            }
        }
        /// <summary>
        /// Starts false; the constructor enables it only when a settings callback is supplied.
        /// </summary>
        private bool mSettingsCommandIsEnabled = false;
        public bool SettingsCommandIsEnabled
        {
            get => mSettingsCommandIsEnabled;
            set
            {
                mSettingsCommandIsEnabled = value;
                OnPropertyChanged(nameof(SettingsCommandIsEnabled));
            }
        }

        /// <summary>
        /// The title reads CommunicationFailure when the target status is ComParamMisMatch, and
        /// ServiceConnection otherwise.
        /// </summary>
        public ServiceConnectDiagnosticsVM(IDisplayManagerBase info, Action settingsCallback, string systemIdOverride = null, Action<object> callback = null, ToolStatuses targetStatus = ToolStatuses.NoServiceConnection)
            : base($"{ToolControlSystem.LocalizedText.GUIStrings.Diagnostics}: {(targetStatus == ToolStatuses.ComParamMisMatch ? ToolControlSystem.LocalizedText.GUIStrings.CommunicationFailure : ToolControlSystem.LocalizedText.GUIStrings.ServiceConnection)}", info, systemIdOverride)
        {
            mTargetStatus = targetStatus;
            mCallback = callback;
            mSettingsCallback = settingsCallback;
            SettingsCommandIsEnabled = mSettingsCallback != null;
            // The play-symbol menu item requests a retry through the same pulse event as the
            // embedded display's retry.
            mMenuOptionsCollection.Add(new MainMenuItem("▶", () => RequestRetry(), ConditionLocations.PULSE_SERVICE_CHANNEL, info));
            UpdateTestInfo();

            // Without an embedded display no controller exists, and OnTestFinished does nothing.
            if (Info.EmbeddedDisplay != null)
            {
                mEmbeddedDisplayController = new EmbeddedDisplayDiagnostics(Info, CancelCommand, RequestRetry, "Serv Diagnostics");
            }
        }

        /// <summary>
        /// Unsubscribes and disposes first, so no finish event reaches a disposed display. It then
        /// publishes a null callback with the target status before running base teardown and the
        /// caller's callback.
        /// </summary>
        protected override void OnFinished()
        {
            if (mTestMonitor != null)
            {
                mTestMonitor.OnFinishedEvent -= OnTestFinished;
            }
            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.Dispose();
                mEmbeddedDisplayController = null;
            }
            Info.EventManager.GetEvent<Events.ServiceDiagnosticsRequestEvent>().Publish((null, mTargetStatus));
            base.OnFinished();
            mCallback?.Invoke(null);
        }

        public override void Activate()
        {
            base.Activate();
            Info.EventManager.GetEvent<Events.ServiceDiagnosticsRequestEvent>().Publish((OnStatusUpdated, mTargetStatus));
        }

        private void OnStatusUpdated(DiagnosticTestMonitor update)
        {
            // Each update runs through the error-handler factory with the SERVICE_DIAGNOSTICS
            // location; a null update is ignored.
            Info.ErrorHandlerFactory.Invoke(() =>
            {
                if (update != null)
                {
                    // The previous sentinel's handler is removed before the new one is attached,
                    // so only the current run's finish reaches the display.
                    if (update.Key == (int)DiagnosticTests.TestStartSentinel && mEmbeddedDisplayController is EmbeddedDisplayDiagnostics controller)
                    {
                        if (mTestMonitor != null)
                        {
                            mTestMonitor.OnFinishedEvent -= OnTestFinished;
                        }
                        controller.TestStarted();
                        mTestMonitor = update;
                        mTestMonitor.OnFinishedEvent += OnTestFinished;
                    }
                    // The list is cleared before the sentinel is added, so each run's list begins
                    // with its own sentinel.
                    if (update.Key == (int)DiagnosticTests.TestStartSentinel)
                    {
                        ClearTestItems();
                        UpdateTestInfo();
                    }
                    AddTestItem(update);
                }
            }, ConditionLocations.SERVICE_DIAGNOSTICS);
        }

        /// <summary>
        /// Runs when the tracked sentinel finishes. If the last list item's Condition equals the
        /// sentinel's, that item's result is shown; otherwise the sentinel's result is. Any
        /// exception, such as from an empty list or a null sentinel result, is logged and shown as
        /// ABORTED.
        /// </summary>
        private void OnTestFinished()
        {
            if (mEmbeddedDisplayController is EmbeddedDisplayDiagnostics display)
            {
                try
                {
                    var lastTest = TestItems.Last();
                    if (mTestMonitor != null)
                    {
                        if (lastTest.Result?.Condition == mTestMonitor.Result.Condition)
                        {
                            display.TestFinished(lastTest.Result);
                        }
                        else
                        {
                            display.TestFinished(mTestMonitor.Result);
                        }
                    }
                    else
                    {
                        display.TestFinished(lastTest.Result);
                    }
                }
                catch (Exception e)
                {
                    Common.Log.Write(e);
                    display.TestFinished(new ConditionInfo(ConditionCodes.ABORTED, ConditionLocations.SERVICE_DIAGNOSTICS_TEST_FINISHED));
                }
            }
        }

        private void RequestRetry()
        {
            // Publishing true on the pulse event is the only retry action taken here.
            Info.EventManager.GetEvent<Events.ServiceConnectionPulseEvent>().Publish(true);
        }

        protected override ICommand CancelCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
        {
            return Info.CommandFactory.Create((x) => defaultExecute?.Invoke(), defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile);
        }

        protected override ICommand SettingsCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
        {
            // Passes this view model and a selector of SettingsCommandIsEnabled, whose setter
            // raises PropertyChanged, to the command factory.
            return Info.CommandFactory.Create((x) => defaultExecute?.Invoke(), this, x => x.SettingsCommandIsEnabled, x => x, defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile);
        }

        protected override void SettingsCommandExecute()
        {
            mSettingsCallback?.Invoke();
        }
    }
}
