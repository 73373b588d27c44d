/*
 * Hosts the service configuration window. It owns the loaded ServicePreferences, builds the list
 * of settings pages and tracks unsaved edits for Save and Clear. Edits to the preferences object
 * reach a handler attached in the Preferences setter. That handler marks this manager and the
 * current details page as changed, then forwards the property name to each page whose view model
 * already exists. Selecting a page creates its view model on first use in a background task and
 * publishes it as DetailsControl. Saving validates, writes through the preferences file manager
 * and then reloads from that file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Common;
using Common.EventAggregator;
using Service_Config.Database;
using Database;
using Database.Validators;
using GuiShared;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Printers;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using ToolControlGUI;
using ToolControlGUI.AdminClient;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Service_Config.UserControls
{
    /// <summary>
    /// Each page view model is built with this instance (see BuildSettings). TimeSyncVM, for
    /// example, takes its ErrorHandlerFactory and passes it to wait and error dialogs.
    /// </summary>
    public class ScreenManager : NotifyPropertyChangedBase, IServiceConfigScreenManager, IDisplayManagerInfo, IStreamingInfo, IBasicScreenNavigation
    {
        /// <summary>
        /// Backing field for Preferences. Change it through the setter so the change handler moves
        /// with the object.
        /// </summary>
        private ServicePreferences mPreferences;
        /// <summary>
        /// Save writes through this file manager, and Clear reloads from it.
        /// </summary>
        private readonly ServicePreferencesFileManager mPreferencesFileMgr;
        #region IDBManager members

        public int SelectedFilterChoiceIndex { get; set; }

        public bool SupportsDeactivated { get; }
        public bool ShowDeactivated { get; set; }

        public bool ItemIsNew { get; }

        public bool SupportsSearch { get; }
        public bool AllowToggleShowDeactivated => false;

        public string FilterText { get; set; } = string.Empty;

        public List<string> FilterDropDownChoices { get; } = new List<string>();

        public bool FilterTextDisabled => false;

        public bool DisableInternalNavigationIfChanged => true;

        #endregion

        #region IServiceConfigScreenManager members

        /// <summary>
        /// Builds a new connection string on each read. With Windows authentication, only the
        /// server and database name are used. Otherwise DatabasePassword_V9_0_6_X is decrypted with
        /// ServiceKeyManager and passed with the user name. Example:
        /// DatabaseUseWindowsAuthentication false and an empty DatabasePassword_V9_0_6_X throws
        /// EncryptionKeyNotFoundInDatabase and builds no string.
        /// </summary>
        public DbConnectionStringBuilder DbConnectionString
        {
            get
            {
                if (!mPreferences.DatabaseUseWindowsAuthentication && (string.IsNullOrEmpty(mPreferences.DatabasePassword_V9_0_6_X)))
                {
                    throw new ToolControlException(new ToolControlSystem.ConditionInfo(ConditionCodes.EncryptionKeyNotFoundInDatabase, ConditionLocations.ServiceConfigDbConnectionString, null));
                }

                return mPreferences.DatabaseUseWindowsAuthentication
                    ? global::Database.DalFactory.CreateSqlDatabaseConnectionString(mPreferences.DatabaseServer, mPreferences.DatabaseName)
                    : global::Database.DalFactory.CreateSqlDatabaseConnectionString(mPreferences.DatabaseServer, mPreferences.DatabaseName, mPreferences.DatabaseUser,
                        ToolControlService.ServiceKeyManager.DecryptKey(mPreferences.DatabasePassword_V9_0_6_X));
            }
        }

        public CustomizationManager CustomizationOptions { get; protected set; }

        public UserDefinedFieldCacheManager UserDefinedFieldCache => null;
        public List<ServiceConfigItem> Items { get; }

        public ICollectionView ScreenObjectCollectionView { get; set; }
        /// <summary>
        /// Moves the change handler from the old object to the new one, so edits on a replaced
        /// object no longer mark the screen changed. Replacing the object does not itself set
        /// IsChanged; only later property edits do. Setting null detaches the handler and still
        /// calls PreferencesChanged.
        /// </summary>
        public ServicePreferences Preferences
        {
            get => mPreferences;
            set
            {
                if (mPreferences != null)
                {
                    RemovePropertyChangeHandler(mPreferences);
                }

                mPreferences = value;

                if (mPreferences != null)
                {
                    // Any property edit marks both the current details page and this manager as
                    // changed, which enables Save and Clear. It then tells active pages which
                    // property changed.
                    AddPropertyChangeHandler(mPreferences, (sender, e) =>
                    {
                        if(DetailsControl != null)
                        {
                            DetailsControl.IsChanged = true;
                        }

                        IsChanged = true;

                        PreferencesChanged(e.PropertyName);
                    });
                }

                OnPropertyChanged(nameof(Preferences));
                // Called without a property name, meaning the whole object was replaced.
                PreferencesChanged();
            }
        }

        public ServiceOperationWrapper ServiceWrapper { get; }

        #endregion

        #region IScreenManager members

        /// <summary>
        /// Order matters here. The factories come first because every command below needs
        /// ErrorHandlerFactory. Preferences is assigned before Items exists, so the
        /// PreferencesChanged it triggers configures file locations but notifies no pages.
        /// preferences must be non-null, since LogInfo is called on it.
        /// </summary>
        public ScreenManager(IEventAggregator eventMgr, ServicePreferencesFileManager preferencesFileMgr, ServicePreferences preferences)
        {
            EventManager = eventMgr;
            // Error handlers run their work on the WPF dispatcher, synchronously with Invoke or
            // queued with BeginInvoke.
            ErrorHandlerFactory = new ErrorHandlerFactory(this, x => Application.Current.Dispatcher.Invoke(x), x => Application.Current.Dispatcher.BeginInvoke(x), default(HandlerType));
            CommandFactory = new AdvancedCommandFactory(ErrorHandlerFactory);
            ObservableCollectionFactory = new ObservableCollectionRangeFactory();

            ServiceWrapper = new ServiceOperationWrapper(this);

            mPreferencesFileMgr = preferencesFileMgr;
            Preferences = preferences;
            CustomizationOptions = new CustomizationManager(this, CustomizationManager.RefreshOptions.None);
            Log.Write(mPreferences.LogInfo());

            //Create new RSA key pair every time this is started
            ToolControlService.ServiceKeyManager.MakeNewAsymmetricKeys();

            Items = new List<ServiceConfigItem>();
            // Only registers page factories; no page view model is built here.
            BuildSettings();

            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => { ScreenObjectCollectionView = CollectionViewSource.GetDefaultView(Items); });

            //Initial state for screens on most screens
            Overlay = new OverlayManager(this, GuiTypes.None);


            // Save and Clear share one enable rule: both run only while IsChanged is true. Their
            // errors, including validation failures, appear as modal dialogs.
            SaveCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.UpdateServicePreferencesFile, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => ExecuteSave(),
                CanExecuteDelegate = x => CanExecuteSaveClear()
            };

            ClearCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ClearServicePreferencesSearchScreen, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => ExecuteClear(),
                CanExecuteDelegate = x => CanExecuteSaveClear()
            };

            // This and the commands after it can never run on this screen, because CanExecute
            // always returns false.
            SearchExecuteCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ServicePreferencesDetailSearchScreenLostFocus, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => NoOp(),
                CanExecuteDelegate = x => false
            };

            NewCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ServicePleaseWaitNewScreen, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => NoOp(),
                CanExecuteDelegate = x => false
            };

            DeleteCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ServiceDeleteKosCard, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => NoOp(),
                CanExecuteDelegate = x => false
            };

            RestoreCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ServiceRestoreKosCard, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => NoOp(),
                CanExecuteDelegate = x => false
            };

            ImportCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ServiceImportKosCard, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => NoOp(),
                CanExecuteDelegate = x => false
            };

            ClearFilterTextCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ServiceClearFilterScreenClearFilterText, HandlerType.DisplayAsModalDialog, true)
            {
                ExecuteDelegate = x => NoOp(),
                CanExecuteDelegate = x => false
            };
        }

        /// <summary>
        /// Setting Preferences to null first detaches the change handler from the last preferences
        /// object.
        /// </summary>
        public void Dispose()
        {
            Preferences = null;
            CustomizationOptions?.Dispose();
            CustomizationOptions = null;
            Overlay?.Dispose();
        }
        #endregion

        #region NoOp's

        public ICommand SearchExecuteCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RestoreCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand ClearFilterTextCommand { get; }

        private void NoOp()
        {
          
        } 
        #endregion

        #region Save an Clear
        private bool CanExecuteSaveClear()
        {
            return IsChanged;
        }

        /// <summary>
        /// With Windows authentication on, all three stored password fields are cleared before
        /// validation. If validation finds errors, the exception leaves the file untouched and
        /// keeps the in-memory edits, cleared passwords included, with IsChanged still true. On
        /// success, ClearChanges replaces the object with what GetFromFile returns.
        /// </summary>
        private void ExecuteSave()
        {
            //Not saved in file or database if using Windows authentication
            if (Preferences.DatabaseUseWindowsAuthentication)
            {
                Preferences.DatabasePassword = null;
                Preferences.DatabasePassword_V9_0_5_X = null;
                Preferences.DatabasePassword_V9_0_6_X = null;
            }

            var validationErrors = ServicePreferencesValidator.Validate(mPreferences);

            if (validationErrors.Count > 0)
            {
                throw new ToolControlValidationException(ConditionLocations.UpdateServicePreferencesFile, validationErrors);
            }

            mPreferencesFileMgr.SaveToFile(mPreferences);
            ClearChanges();
        }

        /// <summary>
        /// Discards edits by replacing Preferences with a copy read from file. Replacing the object
        /// does not fire the change handler, so resetting the flags afterwards leaves this manager
        /// and the details page clean. IsChanged can still read true if the overlay reports
        /// changes.
        /// </summary>
        private void ClearChanges()
        {
            Preferences = mPreferencesFileMgr.GetFromFile();
            IsChanged = false;

            if(DetailsControl != null)
            {
                DetailsControl.IsChanged = false;
            }
        }
        private void ExecuteClear()
        {
            ClearChanges();
        }
        #endregion

        #region Local members
        /// <summary>
        /// Set only from OnSelectedScreenObjectChanged. It is null when the selection is not a
        /// ServiceConfigItem.
        /// </summary>
        public IServiceConfigDetailsVM DetailsControl { get => mDetailsControl;
            private set
            {
                mDetailsControl = value;
                OnPropertyChanged(nameof(DetailsControl));
            }
        }

        /// <summary>
        /// Reapplies the service's file-type locations from the current preferences. It then
        /// forwards the change only to pages whose view model already exists (IsActive), so pages
        /// never opened are skipped.
        /// </summary>
        private void PreferencesChanged(string propertyName = null)
        {
            if (Preferences != null)
            {
                FileTypesLocator.ConfigForServiceOrServiceConfig(Preferences, false, "Service");
            }

            if (Items != null)
            {
                foreach (var screen in Items)
                {
                    if (screen.IsActive)
                    {
                        screen.DetailsControlVM?.PreferencesChanged(propertyName);
                    }
                }
            }
        }

        private IServiceConfigDetailsVM mDetailsControl;
        private bool mIsChanged;

        /// <summary>
        /// Reads true when either this manager's own flag or the overlay reports changes. The
        /// setter touches only the local flag, and refreshes CanExecute so Save and Clear update at
        /// once.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                if (mIsChanged)
                {
                    return true;
                }

                return Overlay?.IsChanged ?? false;
            }
            set
            {
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                    ThreadHelper.RefreshCommandCanExecute();
                }
            }
        }

        //Build out the all of lists

        private void BuildSettings()
        {
            // Each entry holds a factory, not a view model; ServiceConfigItem calls it on the
            // first read of DetailsControlVM. Entries appear in Items in the order they are added
            // here.
            Items.Add(new ServiceConfigItem(GUIStrings.Diagnostics, () => new DiagnosticTestVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.Info, () => new InfoVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.Database, () => new DatabaseVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.Licensing, () => new LicensingVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.DataRetention, () => new DataRetentionVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.TimeSync, () => new TimeSyncVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.DatabaseMigration, () => new DatabaseMigrationVM(this)));
        }

        private IScreenObject mSelectedScreenObject;
        /// <summary>
        /// Raises the change at once, then resolves the page through a background task whose errors
        /// go to the display handler.
        /// </summary>
        public IScreenObject SelectedScreenObject
        {
            get => mSelectedScreenObject;
            set
            {
                mSelectedScreenObject = value;
                OnPropertyChanged(nameof(SelectedScreenObject));

                ThreadHelper.BackgroundTaskWithDisplayHandler(
                     ConditionLocations.ApplicationConfigSelectedScreenObjectChanged,
                     this,
                     () => OnSelectedScreenObjectChanged(value));
            }
        }

        /// <summary>
        /// Reading DetailsControlVM builds the page on its first selection, after which the item
        /// counts as active and receives preference changes. A value that is not a
        /// ServiceConfigItem sets DetailsControl to null.
        /// </summary>
        private void OnSelectedScreenObjectChanged(IScreenObject value)
        {
            var settingsItem = value as ServiceConfigItem;

            Log.Write($"Selected object is {settingsItem?.DisplayName}");

            DetailsControl = settingsItem?.DetailsControlVM;
        }
        #endregion

        #region IDisplayManager members
        public IEventAggregator EventManager { get; }
        public IErrorHandlerFactory ErrorHandlerFactory { get; }
        public ICommandFactory CommandFactory { get; }
        public IObservableCollectionFactory ObservableCollectionFactory { get; }
        public OverlayManager Overlay { get; }

        public bool IsOverlayShowing(AbstractOverlayBaseVM ignoredOverlay = null)
        {
            return Overlay.IsOverlayShowing(ignoredOverlay);
        }

        /// <summary>
        /// Hot links are not supported on this screen; every call throws.
        /// </summary>
        public void ExecuteHotLink(HotLinkNavigationInfo hotLink)
        {
            throw new NotSupportedException();
        }

        public bool ScrollNextChange { get; set; }

        #endregion

        #region IDisplayManagerInfo members

        public string SystemIdentifier { get; } = "Service Config";

        public IAdminClientService ServiceInterface
        {
            get { throw new NotImplementedException(); }
        }

        public IFileStreamService StreamInterface
        {
            get { throw new NotImplementedException(); }
        }

        public string StreamToken { get; set; }

        public WcfEmployee CurrentEmployee
        {
            get { throw new NotImplementedException(); }
        }

        public WcfLocation CurrentLocation => throw new NotImplementedException();

        public WcfServiceInfo ServiceInfo => throw new NotImplementedException();

        public Languages SelectedLanguage => throw new NotImplementedException();

        public EventLogInfo EventInfo => throw new NotImplementedException();

        public GuiTypes GuiType { get; } = GuiTypes.ServiceConfig;

        public ApplicationTypes ApplicationType { get; } = ApplicationTypes.ServiceConfig;
        public bool IsEmployeeLoggedIn => throw new NotImplementedException();
        public List<PrinterConfig> Printers => throw new NotImplementedException();
        public IAbstractIdCard<WcfEmployee> CurrentEmployeeIdCardVM => throw new NotImplementedException();
        public IEmbeddedDisplayManager EmbeddedDisplay { get; }
        public bool CanDisplayQrCodes => false;

        #endregion

        /// <summary>
        /// Returns null when there is no current Application or the resource key is not found.
        /// </summary>
        public object GetResource(string resourceName) => Application.Current?.TryFindResource(resourceName);
    }
}
