namespace Service_Config
{
    using ToolControlGUI.Shared;
    using Common;
    using GuiShared;
    using ToolControlGUI;
    using ToolControlGUI.Shared.SelectorButtons;
    using ToolControlService.FileManagement;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.FileTransfer;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Threading;
    using GuiShared.ViewModels;

    public partial class MainWindow
    {
        /// <summary>
        /// This is set to null once disposed, so a second DisposeMediator call skips straight to
        /// its callback.
        /// </summary>
        private Mediator mMediator;

        public MainWindow()
        {
            // Explicitly set CWD to where Service_Config.exe is running.  This is necessary because 
            // depending on how Windows decides to launch a shortcut, the CWD (or what DotNet thinks
            // is the CWD) in some cases is C:\Windows\System32.  Setting it here guarantees we
            // have a good start to look for our files.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            mMediator = new Mediator();
            DataContext = mMediator;
            InitializeComponent();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Initialization and the EULA check run as a background task. A failure is logged and
            // its developer info is shown, and the window stays open.
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.SERVICE_CONFIG_ON_WINDOW_LOADED_TASK,
                ci =>
                {
                    Log.Write(ci);
                    MessageBox.Show(ci.DevInfo());
                }, () =>
                {
                    // Initialize Mediator and each ViewModel
                    mMediator.Initialize();

                    // Prompt for EULA acceptance
                    string fileName = new FileTypesLocator(FileTypes.Eula).FullPath;
                    // The EULA file's existence counts as acceptance. When it is missing, the
                    // dialog's callback closes the window without the unsaved-changes prompt.
                    if (!File.Exists(fileName))
                    {
                        Log.Write("Prompting user for EULA acceptance");
                        new EulaDialogOverlayVM(mMediator.TheScreenManager, fileName, () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck)).Launch();
                    }
                    else
                        Log.Write("Confirmed EULA acceptance");
                });
        }

        /// <summary>
        /// Every close request is cancelled here. The real close happens later through
        /// CloseWithNoChangeCheck, which unhooks this handler so that its Close call completes.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Set cancel to true so the FormClosing event doesn't complete.
            // We'll need to close the window on another thread so we don't
            // hold up the UI thread.
            e.Cancel = true;

            // Check if there are unsaved changes
            if (mMediator.TheScreenManager?.IsChanged == true)
            {
                Log.Write("Unsaved changes, asking user to confirm close");
                // If showing the confirmation fails, the window still closes rather than staying
                // stuck open.
                ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.SERVICE_CONFIG_ON_WINDOW_CLOSING_TASK,
                    (ci) => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck), () =>
                    {
                        // Show dialog confirming close.
                        DialogOverlayVMFactory.Create(DialogOverlayOptions.Discard,
                            mMediator.TheScreenManager, (result) => OnDiscardChangesDialogResult(result, CloseWithNoChangeCheck)).Launch();
                    });
            }
            else
            {
                ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck);
            }
        }

        private void Dispose(Action callback)
        {
            Log.Write("Disposing");
            // Dispose Mediator so other objects can cleanup any tasks.
            DisposeMediator(() =>
            {
                // The flush comes after the mediator is disposed, so entries logged during
                // disposal are written before the window closes.
                Log.Flush();
                callback();
            });
        }

        /// <summary>
        /// The handler must be removed before Close runs. Otherwise OnWindowClosing would cancel
        /// the close again and start another cycle.
        /// </summary>
        private void CloseWithNoChangeCheck()
        {
            // Remove the closing event handler so we won't be prompted when we call Close().
            Closing -= OnWindowClosing;

            Dispose(Close);
        }

        /// <summary>
        /// Disposal runs in the background, and the callback is sent back to the UI thread because
        /// it ends in Close. The callback also runs when disposal fails, so the window still
        /// closes. When the mediator is already null, the callback runs at once on the calling
        /// thread.
        /// </summary>
        private void DisposeMediator(Action callback)
        {
            if (mMediator != null)
            {
                ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.SERVICE_CONFIG_DISPOSE_MEDIATOR_TASK,
                    (ci) => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(callback), () =>
                    {
                        mMediator.Dispose();
                        mMediator = null;

                        ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(callback);
                    });
            }
            else
            {
                callback();
            }
        }

        private void OnDiscardChangesDialogResult(bool result, Action continueCallback)
        {
            Log.Write($"User response: {result}");

            // result True means discard the changes, so continue out
            if (result && continueCallback != null)
            {
                // A false result does nothing. Because the close was already cancelled, the window
                // stays open with its changes.
                continueCallback();
            }
        }
    }
}
