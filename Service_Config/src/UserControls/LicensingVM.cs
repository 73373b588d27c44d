/*
 * Backs the licensing screen. It shows whether the license is valid for this machine, copies the
 * local installation id, and imports a new license file. Refresh loads a file into LicenseInfoVM,
 * validates it against LocalInstallationId, and sets LicenseStatus and IsLicenseError. Import
 * validates the chosen file with Refresh before copying it over the installed one, keeping a
 * timestamped backup first. A failed import sets ImportFailed, and only that flag enables the
 * refresh command, which clears the flag and re-validates the installed file.
 */
using Common;
using GuiShared;
using GuiShared.ViewModels;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Licensing;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.LocalizedText;

namespace Service_Config.UserControls
{
    public class LicensingVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        private readonly IServiceConfigScreenManager mManager;
        private readonly FileTypesLocator mLicenseFileLocator;
        /// <summary>
        /// Shown until the first Refresh. It uses the same "name (integer value)" form that Refresh
        /// writes for any failing code.
        /// </summary>
        private string mLicenseStatus = $@"{ConditionCodes.LicenseRequired} ({(int)ConditionCodes.LicenseRequired})";
        /// <summary>
        /// Starts in the error state, so the screen shows an error until a validation returns
        /// Success.
        /// </summary>
        private bool mIsLicenseError = true;
        private bool mImportFailed = false;

        public LicenseInfoVM LicenseInfoVM { get; }
        public string LocalInstallationId { get; }

        public LicensingVM(IServiceConfigScreenManager mgr)
        {
            mManager = mgr;
            LicenseInfoVM = new LicenseInfoVM();
            // Computed once. When it is null, the copy command is disabled, and
            // CopyToClipboardCommandExecute would copy an error text instead.
            LocalInstallationId = LicenseValidator.GetInstallationId(true);
            mLicenseFileLocator = new FileTypesLocator(FileTypes.LicFile, false);

            // Validates the installed license before the commands are built, so the screen opens
            // with a current status.
            RefreshLicenseCommandExecute();
            var copyToClipboardCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.LicensingViewCopyToClipboardCommand, HandlerType.DispatcherThread);
            copyToClipboardCommand.ExecuteDelegate = x => CopyToClipboardCommandExecute();
            copyToClipboardCommand.CanExecuteDelegate = x => LocalInstallationId != null;
            CopyToClipboardCommand = copyToClipboardCommand;

            var importLicenseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.LicensingViewImportLicenseCommand, HandlerType.CallingThread);
            importLicenseCommand.ExecuteDelegate = x => ImportLicenseCommandExecute();
            importLicenseCommand.CanExecuteDelegate = x => true;
            ImportLicenseCommand = importLicenseCommand;

            var refreshLicenseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.LicensingViewRefreshLicenseCommand, HandlerType.CallingThread);
            refreshLicenseCommand.ExecuteDelegate = x => RefreshLicenseCommandExecute();
            refreshLicenseCommand.CanExecuteDelegate = x => ImportFailed;
            RefreshLicenseCommand = refreshLicenseCommand;
        }

        /// <summary>
        /// With no path, re-reads the installed license. With a path, it validates that file
        /// without installing it, and LicenseInfoVM then shows that file. A failing code appears as
        /// the enum name followed by its integer value in parentheses.
        /// </summary>
        public void Refresh(string licenseFilePath = null)
        {
            LicenseInfoVM.LoadFromFile(licenseFilePath ?? mLicenseFileLocator.FullPath);
            var licenseValidationResult = LicenseValidator.LicenseValidationCheck(LicenseInfoVM.LicenseInfo, LocalInstallationId);
            if (licenseValidationResult == ConditionCodes.Success)
            {
                IsLicenseError = false;
                LicenseStatus = GUIStrings.OK;
            }
            else
            {
                IsLicenseError = true;
                // Only a user-chosen file counts as a failed import. A failing installed license
                // just shows the error, and ImportFailed is never cleared here.
                if (licenseFilePath != null)
                {
                    ImportFailed = true;
                }

                LicenseStatus = $@"{licenseValidationResult} ({(int)licenseValidationResult})";
            }
        }

        public ICommand CopyToClipboardCommand { get; }
        private void CopyToClipboardCommandExecute()
        {
            if (LocalInstallationId == null)
            {
                Clipboard.SetText(GUIStrings.Error);
                new MessageOverlayVM($@"{GUIStrings.Copy}: {GUIStrings.Error}", mManager).Launch();
            }
            else
            {
                Clipboard.SetText(LocalInstallationId);
                new MessageOverlayVM($@"{GUIStrings.Copy}: {GUIStrings.Success}", mManager).Launch();
            }
        }

        public ICommand ImportLicenseCommand { get; }
        private void ImportLicenseCommandExecute()
        {
            // The file dialog goes through ThreadHelper. A null or empty result is treated as a
            // cancel, and nothing else happens.
            var fileName = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(GetLicenseFileNameDialogMustBeOnUiThread);
            if (string.IsNullOrEmpty(fileName))
            {
                Log.Write("User cancelled at file dialog");
                return;
            }

            // Creating the license directory up front lets both the backup and the final copy
            // write into it.
            if (!System.IO.Directory.Exists(mLicenseFileLocator.Directory))
            {
                Log.Write($@"{mLicenseFileLocator.Directory}: Creating");
                System.IO.Directory.CreateDirectory(mLicenseFileLocator.Directory);
            }

            Log.Write("Checking user selected file for valid license");
            // Validation happens before any copy, so a file that fails is never installed. The
            // throw ends the import with a LicenseRequired condition, while the status still
            // describes the rejected file.
            Refresh(fileName);
            if (IsLicenseError)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.LicenseRequired, ConditionLocations.LicensingViewImportLicenseCommandExecute));
            }

            //do not need to backup or copy if user selects the already installed license
            if (Equals(System.IO.Path.GetFullPath(fileName), System.IO.Path.GetFullPath(mLicenseFileLocator.FullPath)))
            {
                Log.Write("User selected already installed file path.  Skipping backup/copy operation");
                return;
            }

            if (System.IO.File.Exists(mLicenseFileLocator.FullPath))
            {
                try
                {
                    // Puts the UtcNow tick count between the name and the extension, for example
                    // lic.xml becomes lic<ticks>.xml, so repeated imports produce distinct backup
                    // names.
                    string targetName = System.IO.Path.Combine(mLicenseFileLocator.Directory, $@"{System.IO.Path.GetFileNameWithoutExtension(mLicenseFileLocator.FileName)}{DateTime.UtcNow.Ticks}{System.IO.Path.GetExtension(mLicenseFileLocator.FileName)}");
                    Log.Write($@"Making backup: {mLicenseFileLocator.FullPath} => {targetName}");
                    System.IO.File.Copy(mLicenseFileLocator.FullPath, targetName);
                }
                catch (Exception ex)
                {
                    // A failed backup is only logged as a warning; the import still goes on to
                    // overwrite the installed file.
                    Log.Write(Log.Type.Warning, $@"License Backup: {ex}");
                }
            }

            // Overwrite is allowed. The status already reflects this file from the Refresh above.
            System.IO.File.Copy(fileName, mLicenseFileLocator.FullPath, true);
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is closed without a choice;
        /// GetValueOrDefault turns a null result into false.
        /// </summary>
        private string GetLicenseFileNameDialogMustBeOnUiThread()
        {
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = false,
                RestoreDirectory = true,
                Filter = "XML Files|*.xml"
            };

            if (openFileDialog.ShowDialog().GetValueOrDefault())
            {
                return openFileDialog.FileName;
            }

            return null;
        }

        private bool mIsChanged;
        public bool IsChanged
        {
            get { return mIsChanged; }
            set
            {
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                }
            }
        }

        /// <summary>
        /// Nothing on this screen reads preferences, so the notifications are ignored.
        /// </summary>
        public void PreferencesChanged(string propertyName)
        {
        }
        public ICommand RefreshLicenseCommand { get; }
        /// <summary>
        /// Clears ImportFailed first because Refresh(null) never resets it; afterwards the refresh
        /// command disables itself.
        /// </summary>
        private void RefreshLicenseCommandExecute()
        {
            ImportFailed = false;
            Refresh(null);
        }

        public string LicenseStatus
        {
            get { return mLicenseStatus; }
            set
            {
                mLicenseStatus = value;
                OnPropertyChanged(nameof(LicenseStatus));
            }
        }
        public bool IsLicenseError
        {
            get { return mIsLicenseError; }
            set
            {
                mIsLicenseError = value;
                OnPropertyChanged(nameof(IsLicenseError));
            }
        }

        /// <summary>
        /// Drives the CanExecute of RefreshLicenseCommand; Refresh sets it after a failed import,
        /// and RefreshLicenseCommandExecute clears it.
        /// </summary>
        public bool ImportFailed
        {
            get { return mImportFailed; }
            set
            {
                mImportFailed = value;
                OnPropertyChanged(nameof(ImportFailed));
            }
        }
    }
}
