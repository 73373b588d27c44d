/*
 * Shows the choices for a failed lock command and forwards the chosen action to that command's
 * retry object. Retry, cancel, continue and shutdown each set ProcessIsActive, which disables
 * every command until RetryCallback clears it. The diagnostics choice does not set it. When the
 * device has an embedded display, the same choices are also offered there as a menu, which is
 * disposed when the dialog finishes.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using GuiShared.Events;
using GuiShared.ViewModels;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device.Hardware.Interfaces;
using System.Windows.Input;
using ToolControlSystem.LocalizedText;

namespace GuiShared.Device.Hardware.LockDiagnostics
{
    //This standard dialog box is used when a command to the lock fails. The user is presented with the following options:
    //retry this command, abort this command, shutdown the device, and/or launch the lock diagnostics menu.
    public class LockFailDialogVM : AbstractOverlayBaseVM<IDeviceInfoBase>
    {
        private readonly IDeviceStateChangeRetry mItem;     // this is the command to retry, cancel, or call the diagnostics
        private readonly Action mDiagnosticsLaunchCallback;
        /// <summary>
        /// When set, choosing diagnostics also cancels the pending command after launching
        /// diagnostics.
        /// </summary>
        private readonly bool mInvokeCancelWhenDiagnosticsLaunched;
        private EmbeddedDisplayMenuController mEmbeddedDisplay;
        /// <summary>
        /// Set while a chosen action is being processed; every command's enabled state is keyed on
        /// it.
        /// </summary>
        private bool mProcessIsActive = false;

        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand DiagnosticsCommand { get; }
        public ICommand ShutdownCommand { get; }
        public ICommand ContinueCommand { get; }
        public bool ProcessIsActive
        {
            get => mProcessIsActive;
            set
            {
                mProcessIsActive = value;
                OnPropertyChanged(nameof(ProcessIsActive));
                // The refresh makes all commands re-evaluate their enabled state as soon as the
                // flag changes.
                Info.CommandFactory.RefreshCommandCanExecute();
            }
        }
        public string ErrorMessage { get; }
        public string RetryMessage { get; }
        public bool EnableShutdown { get; }
        public bool EnableDiagnostics { get; }
        public bool EnableContinue { get; }
        public bool EnableCancel { get;  }
        public string DeviceInfo { get; }

        public LockFailDialogVM(IDeviceInfoBase deviceInfo, string errorMessage, string retryMessage, IDeviceStateChangeRetry item, Action diagnosticsLaunchCallback, bool enableContinue = false,
            bool enableShutdown = false, bool enableCancel = true, bool invokeCancelWhenDiagnosticsLaunched = false, bool enableDiagnostics = true)
            : base(deviceInfo)
        {
            mDiagnosticsLaunchCallback = diagnosticsLaunchCallback;
            mItem = item;
            ErrorMessage = errorMessage;
            RetryMessage = retryMessage;
            DeviceInfo = Info.IdAndTimeStamp();
            EnableContinue = enableContinue;
            // Diagnostics can only be offered when there is a callback to launch them, whatever
            // enableDiagnostics says.
            EnableDiagnostics = enableDiagnostics && mDiagnosticsLaunchCallback != null;

            EnableShutdown = enableShutdown;
            EnableCancel = enableCancel;
            mInvokeCancelWhenDiagnosticsLaunched = invokeCancelWhenDiagnosticsLaunched;

            // Retry is enabled whenever no action is being processed. The other commands also
            // require their own Enable flag.
            RetryCommand = Info.CommandFactory.Create(x => RetryCommandExecute()
                , this
                , x => x.ProcessIsActive
                , x => !x
                , ConditionLocations.RetryCommand
                , HandlerType.DisplayOverlay_Background);

            // Enabled only when ProcessIsActive is false and EnableCancel is true; the same
            // pattern applies to Diagnostics, Shutdown and Continue.
            CancelCommand = Info.CommandFactory.Create(x => CancelCommandExecute()
                , this
                , x => x.ProcessIsActive
                , y => y.EnableCancel
                , (x, y) => !x & y
                , ConditionLocations.CancelCommand
                , HandlerType.DisplayOverlay_Background);

            DiagnosticsCommand = Info.CommandFactory.Create(x => DiagnosticsCommandExecute()
                , this
                , x => x.ProcessIsActive
                , y => y.EnableDiagnostics
                , (x, y) => !x & y
                , ConditionLocations.DiagnosticsCommand
                , HandlerType.DisplayOverlay_Background);

            ShutdownCommand = Info.CommandFactory.Create(x => ShutdownCommandExecute()
                , this
                , x => x.ProcessIsActive
                , y => y.EnableShutdown
                , (x, y) => !x & y
                , ConditionLocations.ShutdownCommand
                , HandlerType.DisplayOverlay_Background);

            ContinueCommand = Info.CommandFactory.Create(x => ContinueCommandExecute()
                , this
                , x => x.ProcessIsActive
                , y => y.EnableContinue
                , (x, y) => !x & y
                , ConditionLocations.ContinueCommand
                , HandlerType.DisplayOverlay_Background);

            if (Info.EmbeddedDisplay != null)
            {
                // Retry is always the first menu entry, followed by Cancel, Continue, Shutdown and
                // Diagnostics as their flags allow.
                List<MainMenuItem> items = new List<MainMenuItem>() { new MainMenuItem(RetryMessage, RetryCommand) };
                if (EnableCancel)
                    items.Add(new MainMenuItem(GUIStrings.Cancel, CancelCommand));
                if (EnableContinue)
                    items.Add(new MainMenuItem(GUIStrings.Continue, ContinueCommand));
                if (EnableShutdown)
                    items.Add(new MainMenuItem(GUIStrings.Shutdown, ShutdownCommand));
                if (EnableDiagnostics)
                    items.Add(new MainMenuItem(GUIStrings.Diagnostics, DiagnosticsCommand));
                // CancelCommand is also handed to the menu controller alongside the items.
                mEmbeddedDisplay = new EmbeddedDisplayMenuController(Info, ErrorMessage, items, CancelCommand);
            }
        }

        public override void Activate()
        {
            Common.Log.Write("Displaying LockFailDialogVM");
            base.Activate();
        }

        protected override void OnFinished()
        {
            if (mEmbeddedDisplay != null)
            {
                mEmbeddedDisplay.Dispose();
                mEmbeddedDisplay = null;
            }

            base.OnFinished();
        }

        private void RetryCommandExecute()
        {
            ProcessIsActive = true;
            mItem.Retry();
        }

        private void CancelCommandExecute()
        {
            ProcessIsActive = true;
            // Cancel and Continue both end the pending command through Cancel, differing only in
            // the flag: false here, true for Continue.
            mItem.Cancel(false);
        }

        private void DiagnosticsCommandExecute()
        {
            // Leaves ProcessIsActive unchanged, so the dialog stays usable after diagnostics are
            // launched.
            mDiagnosticsLaunchCallback?.Invoke();
            if (mInvokeCancelWhenDiagnosticsLaunched)
                mItem.Cancel(false);
        }

        private void ShutdownCommandExecute()
        {
            ProcessIsActive = true;
            // Requests a power-off through the event manager, naming this dialog as the source.
            Info.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(
                ShutdownTypes.PowerOff, "Lock fail dialog", true, null));
        }

        private void ContinueCommandExecute()
        {
            ProcessIsActive = true;
            mItem.Cancel(true);
        }

        /// <summary>
        /// Clears ProcessIsActive and re-enables the commands; this class never clears the flag
        /// itself.
        /// </summary>
        public void RetryCallback()
        {
            ProcessIsActive = false;
        }

        public void Close()
        {
            // Closing runs the same cleanup as OnFinished, disposing the embedded display menu.
            OnFinished();
        }
    }
}
