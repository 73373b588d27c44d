/*
 * Hosts a tool-control device GUI on top of the display manager. The constructors take config,
 * overrides and parameters either from initializer results or from test defaults, and only outside
 * test mode do they subscribe to employee, location, service-parameter and shutdown events.
 * Initialize runs a fixed start-up order: mutex check, login listener, init-error and
 * new-device-setup branches, then file cleanup, recovery info, database load of device and
 * location, a shutdown check with a heartbeat timer, the hardware layer, monitors and the subclass
 * hook. Sessions log start and end events and publish log-in and log-out events. The heartbeat
 * stores ProperShutdown false every minute and Dispose stores true, so the next start-up can tell
 * whether the last exit was clean.
 */
using Common;
using Common.Timers;
using Database;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using GuiShared.Device;
using GuiShared.GuiUpdaters;
using GuiShared.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.Events.Device;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared.Device
{
    /// <summary>
    /// Subclasses supply the setup manager, hardware layer, date change monitor, login listener and
    /// shutdown handler, while this base fixes when each is created during InitializeInner.
    /// </summary>
    public abstract class AbstractDeviceBase : AbstractDisplayManagerBase, IDeviceInfoBase
    {
        private WcfLocation mDeviceLocation;
        private AbstractDateChangeMonitor mDateChangeMonitor;
        private MaintenanceMonitor mMaintenanceMonitor;
        /// <summary>
        /// Created only when CreateToolMonitors is true; otherwise it stays null, and Dispose
        /// checks for that.
        /// </summary>
        private List<Tools.AbstractToolStatusMonitor> mToolStatusMonitors;
        /// <summary>
        /// Created only for GUI types whose software controls the OS, so it may be null at
        /// disposal.
        /// </summary>
        private ScheduledRebootMonitor mScheduledRebootMonitor;
        /// <summary>
        /// Created in InitializeInner before the init-error and setup checks, so it exists on those
        /// early returns too, but it is started only at the end of the full init path.
        /// </summary>
        private DriveDiagnosticsMonitor mDriveDiagnosticsMonitor;

#region Abstract
        /// <summary>
        /// Passed as a delegate, together with GetOsInfoForDeviceDb, to
        /// DeviceDb.UpdateEquipmentInformation each time the device location is loaded.
        /// </summary>
        protected abstract string GetProcessorInfoForDeviceDb();
        protected abstract AbstractNewDeviceSetup GetNewDeviceSetupManager();
        /// <summary>
        /// Called once for each accepted shutdown request; OnShutdownRequest keeps the result in
        /// mCurrentShutdownHandler until it is cancelled.
        /// </summary>
        protected abstract IShutdownHandler GetShutdownHandler( ShutdownRequestInfo shutdownRequest );
        protected abstract AbstractDateChangeMonitor CreateDateChangeMonitor();
        /// <summary>
        /// Last step of the full init path; it is not reached when the mutex is missing, an init
        /// error exists, or new device setup is required.
        /// </summary>
        protected abstract void InitializeSubClass();
        /// <summary>
        /// Called on the full init path after PostSerialNumberValidateInitLoad, and also on the
        /// deferred-setup path once the location is loaded.
        /// </summary>
        protected abstract void AssignHardwareLayer();
        protected abstract ILogInScanManager CreateLogInListenerMananager();

        public abstract IStateManagerBase HardwareLayerBase { get; }
        /// <summary>
        /// When true and setup is required, InitializeInner loads the location and hardware layer
        /// and returns, instead of starting the setup process.
        /// </summary>
        public abstract bool DeferInitErrorHandling { get; }
        #endregion

        #region Standard Properties
        public WcfDevice Device { get; protected set; }
        /// <summary>
        /// Raises the change notification only when the new value compares unequal with != to the
        /// stored one.
        /// </summary>
        public WcfLocation DeviceLocation
        {
            get => mDeviceLocation;
            set
            {
                if( value != mDeviceLocation )
                {
                    mDeviceLocation = value;
                    OnPropertyChanged( nameof( DeviceLocation ) );
                }
            }
        }

        public WcfConfig DeviceConfig { get; protected set; }
        public WcfDeviceParameters DeviceParameters { get; protected set; }
        private WcfEmployee mContactEmployee;
        /// <summary>
        /// Unlike DeviceLocation, this raises the notification on every assignment, including the
        /// same value or null.
        /// </summary>
        public WcfEmployee ContactEmployee
        {
            get => mContactEmployee;
            protected set
            {
                mContactEmployee = value;
                OnPropertyChanged( nameof( ContactEmployee ) );
            }
        }

        /// <summary>
        /// Starts as mLockedUserPermissions and is swapped by SetLoggedInEmployee and
        /// SetLoggedOutEmployee; the array is held by reference, not copied.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<bool> CurrentEmployeePermissionsAtDevice { get; private set; }
        /// <summary>
        /// A null language falls back to mDefaultLanguage, which follows the config language set in
        /// the constructor and in OnLocationUpdated.
        /// </summary>
        public void SetSelectedLanguage( Languages? language )
        {
            SelectedLanguage = language ?? mDefaultLanguage;
        }

        /// <summary>
        /// Compares by Id, not by reference, so a reloaded location with the same Id does not call
        /// SetCurrentLocation. A null argument means going back to DeviceLocation, and
        /// CurrentLocation must already be set for the comparison.
        /// </summary>
        public void UpdateCurrentLocation( WcfLocation location = null )
        {
            WcfLocation newLocation = location ?? DeviceLocation;
            if( newLocation.Id != CurrentLocation.Id )
            {
                SetCurrentLocation( newLocation );
            }
        }
        public DeviceConfigOverrideFileSettings ConfigOverrides { get; protected set; }

        /// <summary>
        /// Logs the old and new id and name, then syncs the session id card before raising the
        /// notification, so listeners see a card that already matches.
        /// </summary>
        public WcfEmployee SessionEmployee
        {
            get => mSessionEmployee;
            protected set
            {
                if( value != mSessionEmployee )
                {
                    Log.Write( $"Session Employee changing from {mSessionEmployee?.Id}/{mSessionEmployee?.DisplayName} to {value?.Id}/{value?.DisplayName}" );
                    mSessionEmployee = value;
                    SessionEmployeeIdCardVM?.ChangeSelection( value );
                    OnPropertyChanged( nameof( SessionEmployee ) );
                }
            }
        }

        public void CloseAllOverlays( OverlayFinishTypes finishType )
        {
            Overlay?.ClearAllOverlays( finishType );
        }

        /// <summary>
        /// Set once in the constructor from whether a connection string exists. Dispose,
        /// EndSession, the heartbeat, the event log saves and the employee reload check it before
        /// touching the database.
        /// </summary>
        public bool SupportsDbAccess { get; }

        /// <summary>
        /// Falls back to the base identifier until InitializeDeviceLocationAndEventInfo has loaded
        /// Device.
        /// </summary>
        public override string SystemIdentifier => Device?.SerialNumber ?? base.SystemIdentifier;

        public ILogInScanManager LogInListenerManager { get; private set; }

        /// <summary>
        /// Starts as the locked placeholder employee, and EndSession resets it to the same value.
        /// </summary>
        WcfEmployee mSessionEmployee = EmployeeDefaults.EmployeeLocked;

        #endregion

        /// <summary>
        /// Permission set used whenever no employee is logged in; this same array instance is
        /// assigned to CurrentEmployeePermissionsAtDevice each time.
        /// </summary>
        protected bool[] mLockedUserPermissions = ProfileDb.GetDefaultPermissionsArray();

        /// <summary>
        /// Production constructor: unpacks the initializer results with test and standalone modes
        /// off and forwards any initialization error.
        /// </summary>
        protected AbstractDeviceBase( DeviceInitializerResults initResults
            , IDisplayManagerBaseBuilder platformSpecificBuilder
            , IDisplayManagerBaseOperations platformSpecificOperations
        ) : this( initResults.ApplicationType
                , initResults.GuiType
                , initResults.DbConnectionString
                , initResults.ProgramMutex
                , platformSpecificBuilder
                , platformSpecificOperations
                , enableTestMode: false
                , false
                , initResults.InitializationError
                , initResults.Config
                , initResults.ConfigOverrides
                , initResults.Parameters )
        {
        }

        /// <summary>
        /// Test constructor: no mutex, test mode on, no init error, and default config and
        /// parameters unless given. The parameters take the requested hardware type.
        /// </summary>
        protected AbstractDeviceBase( ApplicationTypes applicationType
                    , GuiTypes guiType
                    , DeviceHardwareTypes hardwareType
                    , DbConnectionStringBuilder dbConnectionString
                    , IDisplayManagerBaseBuilder platformSpecificBuilder
                    , IDisplayManagerBaseOperations platformSpecificOperations
                    , bool enableStandAloneMode
                    , WcfConfig testConfig = null
                    , WcfDeviceParameters testDeviceParams = null
            ) : this( applicationType
                    , guiType
                    , dbConnectionString
                    , mutex: null
                    , platformSpecificBuilder
                    , platformSpecificOperations
                    , enableTestMode: true
                    , enableStandAloneMode
                    , null
                    , testConfig ?? AbstractDeviceInitializer.GetDefaultDeviceConfig()
                    , new DeviceConfigOverrideFileSettings()
                    , testDeviceParams ?? GetTestDeviceParameters( hardwareType ) )
        {
        }

        /// <summary>
        /// Starts from the initializer's default parameters and overrides only HardwareConfig.
        /// </summary>
        private static WcfDeviceParameters GetTestDeviceParameters( DeviceHardwareTypes hardwareType )
        {
            WcfDeviceParameters ret = AbstractDeviceInitializer.GetDefaultDeviceParameters();
            ret.HardwareConfig = hardwareType;
            return ret;
        }

        private WcfLocation mWorkLocation = null;
        private WcfLocationGeneric mLocationGeneric = null;

        /// <summary>
        /// Shared constructor behind both public paths; all state that does not depend on the
        /// database is set here.
        /// </summary>
        private AbstractDeviceBase( ApplicationTypes applicationType
                    , GuiTypes guiType
                    , DbConnectionStringBuilder dbConnectionString
                    , System.Threading.Mutex mutex
                    , IDisplayManagerBaseBuilder platformSpecificBuilder
                    , IDisplayManagerBaseOperations platformSpecificOperations
                    , bool enableTestMode
                    , bool enableStandAloneMode
                    , ToolControlException initResults
                    , WcfConfig deviceConfig
                    , DeviceConfigOverrideFileSettings configOverride
                    , WcfDeviceParameters deviceParameters
        ) : base( applicationType
                        , guiType
                        , dbConnectionString
                        , mutex
                        , platformSpecificBuilder
                        , platformSpecificOperations
                        , enableTestMode
                        , enableStandAloneMode )
        {
            //The reason this is a separate bool rather than utilizing the GuiTypesExtensions.GuiHasDbAccess
            //function is because during testing, any type is potentially viable, but the db connection will
            //be null, so we don't use a db connection
            SupportsDbAccess = DbConnectionString != null;

            // Kept so that InitializeInner can route it through HandleInitCondition instead of
            // continuing the normal start-up.
            mInitializationError = initResults;
            DeviceConfig = deviceConfig;
            ConfigOverrides = configOverride;
            DeviceParameters = deviceParameters;
            // Both the selected and the default language start from the config language; the
            // selected one can later diverge through SetSelectedLanguage.
            SelectedLanguage = deviceConfig.Language;
            mDefaultLanguage = deviceConfig.Language;
            // The device starts locked, with the default permission set.
            CurrentEmployeePermissionsAtDevice = mLockedUserPermissions;

            // Test instances skip these subscriptions. The employee and shutdown handlers are
            // marshalled to the UI thread; the location and service-parameter handlers use the
            // default thread option.
            if( !enableTestMode )
            {
                EventManager.GetEvent<Events.EmployeeUpdateEvent>().Subscribe( OnEmployeeUpdatedEvent, Common.EventAggregator.Events.ThreadOption.UIThread );
                EventManager.GetEvent<Events.LocationUpdateEvent>().Subscribe( OnLocationUpdated );
                EventManager.GetEvent<Events.ServiceParametersUpdateEvent>().Subscribe( OnServiceParametersUpdated );
                EventManager.GetEvent<Events.ShutdownRequestEvent>().Subscribe( OnShutdownRequest, Common.EventAggregator.Events.ThreadOption.UIThread );
            }
        }

        /// <summary>
        /// Tears down in this order: unsubscribe, stop the heartbeat, dispose monitors, id cards
        /// and login listener, then record a proper shutdown. A failed database write is only
        /// logged, so base disposal still runs.
        /// </summary>
        public override void Dispose()
        {
            EventManager.GetEvent<Events.LocationUpdateEvent>().Unsubscribe( OnLocationUpdated );
            EventManager.GetEvent<Events.EmployeeUpdateEvent>().Unsubscribe( OnEmployeeUpdatedEvent );
            EventManager.GetEvent<Events.ServiceParametersUpdateEvent>().Unsubscribe( OnServiceParametersUpdated );
            EventManager.GetEvent<Events.ShutdownRequestEvent>().Unsubscribe( OnShutdownRequest );

            // The heartbeat is stopped before the final ProperShutdown write below, so a later
            // tick cannot store false again after it.
            if( mPeriodicTimer != null )
            {
                mPeriodicTimer.Stop();
                mPeriodicTimer.Dispose();
                mPeriodicTimer = null;
            }

            if( mDriveDiagnosticsMonitor != null )
            {
                mDriveDiagnosticsMonitor.Dispose();
                mDriveDiagnosticsMonitor = null;
            }

            if( mScheduledRebootMonitor != null )
            {
                mScheduledRebootMonitor.Dispose();
                mScheduledRebootMonitor = null;
            }

            if( mToolStatusMonitors != null )
            {
                foreach( Tools.AbstractToolStatusMonitor item in mToolStatusMonitors )
                {
                    item.Dispose();
                }
                mToolStatusMonitors = null;
            }

            if( mMaintenanceMonitor != null )
            {
                mMaintenanceMonitor.Dispose();
                mMaintenanceMonitor = null;
            }

            if( mDateChangeMonitor != null )
            {
                mDateChangeMonitor.Dispose();
                mDateChangeMonitor = null;
            }

            if( SessionEmployeeIdCardVM != null )
            {
                SessionEmployeeIdCardVM.Dispose();
                SessionEmployeeIdCardVM = null;
            }

            if( LocationIdCardVM != null )
            {
                LocationIdCardVM.Dispose();
                LocationIdCardVM = null;
            }

            if( DeviceLocationIdCard != null )
            {
                DeviceLocationIdCard.Dispose();
                DeviceLocationIdCard = null;
            }

            if( LogInListenerManager != null )
            {
                LogInListenerManager.Dispose();
                LogInListenerManager = null;
            }

            // Stores ProperShutdown true with the current UTC time; CheckForProperShutdown on the
            // next start-up reads this flag.
            if( SupportsDbAccess )
            {
                try
                {
                    using( DbConnection conn = Database.DalFactory.GetDbConnection( DbConnectionString ) )
                    {
                        conn.Open();
                        var deviceParamsDb = new DeviceParametersDb( conn );

                        deviceParamsDb.UpdateSingleParameter( ParameterNamesDevice.ProperShutdown, null, DateTime.UtcNow, null, null,
                                                                true );
                    }
                }
                catch( Exception ex )
                {
                    Log.Write( ex );
                }
            }

            mCurrentShutdownHandler = null;
            base.Dispose();
        }

#region Initialization
        /// <summary>
        /// Runs InitializeInner under the Device exception handler. On an error the callback shows
        /// an error overlay, and closing it requests a DeviceInstabilityStop shutdown.
        /// </summary>
        public void Initialize()
        {
            ExceptionHelper.ExceptionHandlerErrorCallback( ConditionLocations.Device,
                                           ( ConditionInfo error ) =>
                                           {
                                               new ErrorMessageOverlayVM( error, this, () => OnShutdownRequest( new ShutdownRequestInfo( ShutdownTypes.DeviceInstabilityStop, "Initialization error" ) ) ).Launch();
                                           }
                                           , InitializeInner );
        }

        /// <summary>
        /// Any failure reading the OS version is logged and null is returned instead, so the
        /// equipment update does not fail because of it.
        /// </summary>
        protected virtual string GetOsInfoForDeviceDb()
        {
            try
            {
                return Environment.OSVersion.ToString();
            }
            catch( Exception ex )
            {
                Log.Write( ex );
            }
            return null;
        }

        /// <summary>
        /// Only DatabaseBadData is recovered here, by prompting through CorruptDbRecovery; every
        /// other condition is rethrown to the caller.
        /// </summary>
        protected virtual void HandleInitCondition( ToolControlException initCondition )
        {
            if( initCondition.Condition.Condition == ConditionCodes.DatabaseBadData )
            {
                new CorruptDbRecovery( this ).PromptUserForOptions( initCondition.Condition );
            }
            else
            {
                throw initCondition;
            }
        }

        /// <summary>
        /// Each early return below leaves the device only partly started, and the later steps
        /// depend on Device and EventInfo, which are loaded inside
        /// PostSerialNumberValidateInitLoad.
        /// </summary>
        private void InitializeInner()
        {
            // Without the program mutex, only a message is shown, and the device is disposed once
            // the user acknowledges it.
            if( ProgramMutex == null )
            {
                new MessageOverlayVM( GUIStrings.InstanceAlreadyRunning, this, callback: () =>
                {
                    Log.Write( "Failed to acquire mutex, shutting down" );
                    Dispose();
                } ).Launch();
                return;
            }

            // Created before the error and setup checks, so both exist on every later path and are
            // released by Dispose.
            LogInListenerManager = this.CreateLogInListenerMananager();
            mDriveDiagnosticsMonitor = new DriveDiagnosticsMonitor( this );

            // A stored init error replaces the whole remaining start-up with HandleInitCondition.
            if( mInitializationError != null )
            {
                HandleInitCondition( mInitializationError );
                return;
            }

            //Check for new device setup
            AbstractNewDeviceSetup deviceSetup = GetNewDeviceSetupManager();
            // When setup is needed, the normal load is skipped; the device is not yet valid for
            // the database lookups below.
            if( deviceSetup.RequiresSetup() )
            {
                if( this.DeferInitErrorHandling )
                {
                    //Initializes device location for SerialNumberInputGen4Vm ...
                    Log.Write( Log.Type.Warning, "Deferring new device setup required." );
                    this.InitializeDeviceLocationAndEventInfo();
                    this.AssignHardwareLayer();
                    return;
                }
                
                Log.Write( Log.Type.Warning, "New Device setup required." );
                deviceSetup.StartSetupProcess();
                //the rest will happen when the validation for this device is updated
                //via the sql update issued by CommercialProject
                return;
            }

            //cleanup any extra files that are sitting around for ServiceJoins
            ClearServiceJoinExportDirectory();

            //Ensure proper recovery data for diagnostics setup
            UpdateDeviceRecoveryInfo();

            // Loads Device, the locations and EventInfo, checks the previous shutdown and starts
            // the heartbeat, before the hardware layer and monitors that receive this device are
            // created.
            this.PostSerialNumberValidateInitLoad();
            AssignHardwareLayer();
            mDateChangeMonitor = this.CreateDateChangeMonitor();
            
            // Maintenance, past-due and status-expiration monitors are made only for subclasses
            // that opt in.
            if( this.CreateToolMonitors )
            {
                mMaintenanceMonitor = new MaintenanceMonitor( this );
                mToolStatusMonitors = new List<Tools.AbstractToolStatusMonitor>()
                                        {
                                         new Tools.PastDueMonitor( this )
                                        ,new Tools.StatusExpirationMonitor( this )
                                        };
            }

            // The scheduled reboot monitor is created only when this GUI type controls the
            // operating system.
            if( this.GuiType.DoesGuiTypeSoftwareControlOS() )
            {
                mScheduledRebootMonitor = new ScheduledRebootMonitor( this );
            }

            // Drive diagnostics start only here, after the full init path has succeeded.
            mDriveDiagnosticsMonitor.Start();
            InitializeSubClass();
        }
#endregion

        /// <summary>
        /// Adds device parameters, effective config, overrides, session employee and time, network
        /// and wireless status to the rollover header. Null-conditionals let it run before
        /// parameters or config are loaded, and a missing employee id prints "(null)".
        /// </summary>
        protected override void AddLogRolloverDetails( StringBuilder logInfo )
        {
            base.AddLogRolloverDetails( logInfo );
            logInfo.AppendLine( DeviceParameters?.LogInfo() );
            logInfo.AppendLine( $"effective config: {DeviceConfig?.LogInfo()}" );
            logInfo.AppendLine( $"config overrides: {ConfigOverrides?.LogInfo()}" );
            logInfo.AppendLine( $"SessionEmployee: {SessionEmployee?.Id.ToString() ?? "(null)"}  {SessionEmployee?.DisplayName}" );
            logInfo.AppendLine( $"Time status:{Environment.NewLine}{NetworkHelper.GetTimeInfoOutput()}" );
            logInfo.AppendLine( $"Network status:{Environment.NewLine}{NetworkHelper.GetIpConfigOutput()}" );
            logInfo.AppendLine( $"Wireless status:{Environment.NewLine}{NetworkHelper.GetWirelessConfigOutput()}" );
            NetworkHelper.LogSystemInfo();
        }

        /// <summary>
        /// Only the open overlay's IsChanged flag counts; with no overlay, it reports no unsaved
        /// changes.
        /// </summary>
        public virtual bool AreThereUnsavedChanges()
        {
            return Overlay?.IsChanged ?? false;
        }

        /// <summary>
        /// Defaults to false; subclasses override this to get the maintenance and tool status
        /// monitors in InitializeInner.
        /// </summary>
        protected virtual bool CreateToolMonitors => false;

        /// <summary>
        /// Uses the config's alert level, or On while no config is set.
        /// </summary>
        protected override AudioAlertLevel SoundManagerNagLevel => DeviceConfig?.AudioAlertLevel ?? AudioAlertLevel.On;

        #region User Tracking
        /// <summary>
        /// Set only by StartSession from the log-in data; raises a notification only when the value
        /// compares unequal.
        /// </summary>
        public WcfLocation WorkLocation
        {
            get => mWorkLocation;
            private set
            {
                if( value != mWorkLocation )
                {
                    mWorkLocation = value;
                    OnPropertyChanged( nameof( WorkLocation ) );
                }
            }
        }
        public WcfLocationGeneric LocationGeneric
        {
            get => mLocationGeneric;
            private set
            {
                if( value != mLocationGeneric )
                {
                    mLocationGeneric = value;
                    OnPropertyChanged( nameof( LocationGeneric ) );
                }
            }
        }
        public IDeviceIdCard DeviceLocationIdCard { get; protected set; }
        public IAbstractIdCard<WcfEmployee> SessionEmployeeIdCardVM { get; protected set; }
        public IWorkLocationIdCard LocationIdCardVM { get; protected set; }

        /// <summary>
        /// Installs the caller's permission array, then force-expires the heartbeat timer, whose
        /// handler writes CurrentEmployee's id as LoggedInEmployeeId.
        /// </summary>
        public void SetLoggedInEmployee( WcfEmployee currentEmployee, bool[] permissions )
        {
            CurrentEmployeePermissionsAtDevice = permissions;
            SetCurrentEmployee( currentEmployee );
            mPeriodicTimer?.ForceExpire();
        }

        /// <summary>
        /// Goes back to the shared locked permissions and placeholder employee, then force-expires
        /// the heartbeat timer in the same way as log-in.
        /// </summary>
        public void SetLoggedOutEmployee()
        {
            CurrentEmployeePermissionsAtDevice = mLockedUserPermissions;
            SetCurrentEmployee( EmployeeDefaults.EmployeeLocked );
            mPeriodicTimer?.ForceExpire();
        }

        /// <summary>
        /// SessionEmployee and EventInfo's session are set before the access log is built, so the
        /// log carries both. The location card gets -1 when there is no work location. Listeners
        /// get the log-in event, and a welcome sound is requested with the employee's first and
        /// last name.
        /// </summary>
        public void StartSession( LogInCompleteData logInData )
        {
            SessionEmployee = logInData.Employee;
            EventInfo.StartSession( logInData.WorkLocationParentId, logInData.WorkLocation, logInData.LocationGeneric, logInData.WorkOrder );
            WorkLocation = logInData.WorkLocation;
            LocationGeneric = logInData.LocationGeneric;
            SaveEventLogToDatabase( AccessLogBuilder.SessionStarted( EventInfo, SessionEmployee.Id, logInData.SpecialLogData ) );
            LocationIdCardVM?.ChangeSelection( WorkLocation?.Id ?? -1, LocationGeneric?.Id, logInData.WorkOrder );
            OnPropertyChanged( nameof( EventInfo ) );
            EventManager.GetEvent<Events.LogInCompleteEvent>().Publish( logInData );
            EventManager.GetEvent<Events.SoundRequestEvent>().Publish( new SoundInfo( SoundFiles.Welcome,
                                                                                      logInData.Employee.FirstName + " " + logInData.Employee.LastName,
                                                                                      SoundInfo.PlayOptions.Once ) );
        }

        /// <summary>
        /// Logs the completion while SessionEmployee is still the ending employee, then resets it.
        /// A diagnostics session keeps the overlays open and does not publish the log-out event.
        /// </summary>
        public void EndSession( DateTime timeStamp, bool isDiagnosticsSession = false )
        {
            SaveEventLogToDatabase( AccessLogBuilder.SessionCompleted( EventInfo, SessionEmployee.Id, timeStamp ) );
            DeviceParameters.LastEmployeeAccessName = SessionEmployee.DisplayName;
            if( !isDiagnosticsSession )
            {
                Overlay?.ClearAllOverlays( OverlayFinishTypes.SessionEnd );
            }

            if( SupportsDbAccess )
            {
                using( DbConnection conn = Database.DalFactory.GetDbConnection( DbConnectionString ) )
                {
                    conn.Open();
                    // EventInfo.SessionID.Value throws when no session was started, so EndSession
                    // must follow StartSession. The pending update is tagged with the device's
                    // inventory location.
                    new PendingUpdateDb( conn ).UpdateForDevice( new WcfPendingUpdate( PendingUpdateTypes.SessionCompleted, EventInfo.SessionID.Value, timeStamp )
                    {
                        LocationId = Device.InventoryLocationId
                    } );
                    var deviceParamsDb = new DeviceParametersDb( conn );
                    deviceParamsDb.UpdateSingleParameter( ParameterNamesDevice.LastEmployeeAccessName, SessionEmployee.DisplayName );
                }
                // Published only when the database is used, right after the pending update has
                // been queued.
                EventManager.GetEvent<Events.ServiceConnectionPulseEvent>().Publish( false );
            }

            EventInfo.EndSession();
            SessionEmployee = EmployeeDefaults.EmployeeLocked;
            LocationIdCardVM?.ChangeSelection( -1, null, null );

            if( !isDiagnosticsSession )
            {
                EventManager.GetEvent<Events.LogOutCompleteEvent>().Publish( new object() );
            }
            OnPropertyChanged( nameof( EventInfo ) );
        }
        #endregion

        #region PostSerialNumberValidate
        /// <summary>
        /// Runs under the error handler for this condition location. Location and EventInfo load
        /// first, because the shutdown check and the power-start log both build their events from
        /// EventInfo.
        /// </summary>
        public void PostSerialNumberValidateInitLoad()
        {
            this.ErrorHandlerFactory.Invoke(
            () =>
            {
                InitializeDeviceLocationAndEventInfo();
                
                CheckForProperShutdown();

                SaveEventLogToDatabase( PowerLogBuilder.Started( EventInfo ) );
            },
            ConditionLocations.AbstractDeviceBase_PostSerialNumberValidateInitLoad );
        }


        /// <summary>
        /// The default throws NotSupportedException; subclasses that allow a missing serial number
        /// override it.
        /// </summary>
        protected virtual void InitializeDeviceLocationAndEventInfoNoSerialNumber()
        {
            throw new NotSupportedException( "Undefined serial number not supported" );
        }

        /// <summary>
        /// A null serial number goes to the no-serial-number hook. Otherwise a single connection
        /// loads the device, the status-type cache, the inventory location, its admin ancestor,
        /// EventInfo and the contact. The equipment info and MAC checks follow once the connection
        /// is closed.
        /// </summary>
        protected void InitializeDeviceLocationAndEventInfo()
        {
            if( DeviceParameters.SerialNumber == null )
            {
                InitializeDeviceLocationAndEventInfoNoSerialNumber();
                return;
            }

            using( DbConnection conn = Database.DalFactory.GetDbConnection( DbConnectionString ) )
            {
                conn.Open();
                WcfDevice device = new WcfDeviceGetter( conn ).GetByPrimaryKey( DeviceParameters.SerialNumber );
                Device = device;
                // Screens look status types up by id in this cache, without the database.
                WcfCache.WcfStatusTypes = new WcfStatusTypeGetter( conn ).GetAll();

                // CurrentLocation and DeviceLocation are both reset to the inventory location,
                // which also replaces any location chosen through UpdateCurrentLocation.
                CurrentLocation =
                new WcfLocationGetter( conn ).GetByPrimaryKey( device.InventoryLocationId );


                DeviceLocation = CurrentLocation;
                int parentLocationId = new LocationTreeDb( conn ).GetAdminAncestorId( device.InventoryLocationId );

                DeviceLocationIdCard?.ChangeSelectionId( CurrentLocation.Id );

                // An existing EventInfo is updated in place, so whatever else it already holds,
                // such as a running session, is kept.
                if( EventInfo == null )
                {
                    EventInfo = new EventLogInfo()
                    {
                        DeviceLocationId = DeviceLocation.Id,
                        DeviceParentLocationId = parentLocationId
                    };
                }
                else
                {
                    EventInfo.DeviceLocationId = DeviceLocation.Id;
                    EventInfo.DeviceParentLocationId = parentLocationId;
                }

                // The contact is reloaded or cleared on every call, so a location that has lost
                // its contact also clears ContactEmployee.
                if( DeviceLocation?.ContactId != null )
                {
                    EmployeeDb empDb = new EmployeeDb( conn, false );
                    ContactEmployee = empDb.GetById( DeviceLocation.ContactId.Value );
                }
                else
                {
                    ContactEmployee = null;
                }
            }

            // Passes both info methods as delegates instead of their results.
            DeviceDb.UpdateEquipmentInformation( DbConnectionString, Device, GetProcessorInfoForDeviceDb, GetOsInfoForDeviceDb );

            CheckMacAddressesForGen4Boxes();

        }

        /// <summary>
        /// Runs only when the serial number decodes to Gen4 hardware. Wired and wireless addresses
        /// are read in separate try blocks, so a failure in one still keeps the other's addresses
        /// and event logs.
        /// </summary>
        private void CheckMacAddressesForGen4Boxes()
        {
            DeviceInfo deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber( Device.SerialNumber );
            if( deviceInfo.HardwareVersion == DeviceInfo.HardwareVersionTypes.Gen4 )
            {
                List<string> macList = new List<string>();
                List<WcfEventLog> eventLogs = new List<WcfEventLog>();
                try
                {
                    string[] wiredMacAddresses = NetworkHelper.GetGen4WiredMacConfigOutput();
                    foreach( var macStr in wiredMacAddresses )
                    {
                        macList.Add( macStr );
                        eventLogs.Add(
                            ToolControlSystem.EventLog.DbChange.DeviceLogBuilder
                                                               .WiredMacAddress( EventInfo, 
                                                                                 macStr ) );
                    }
                }
                catch( Exception ex )
                {
                    Log.Write( $"Failed to get wired MAC address info: {ex}" );
                }
                try
                {
                    string[] wirelessMacAddresses = NetworkHelper.GetGen4WirelessMacConfigOutput();
                    foreach( var macStr in wirelessMacAddresses )
                    {
                        macList.Add( macStr );
                        eventLogs.Add(
                            ToolControlSystem.EventLog.DbChange.DeviceLogBuilder
                                                               .WirelessMacAddress( EventInfo,
                                                                                     macStr ) );
                    }
                }
                catch( Exception ex )
                {
                    Log.Write( $"Failed to get wireless MAC address info: {ex}" );
                }
        
                // Sorting makes the stored string independent of read order. For example, wired
                // "B" and wireless "A" both produce "A,B".
                macList.Sort();
                string currentMacAddresses = string.Join( ",", macList );
                // The event logs and the database write happen only on a change. If both reads
                // fail, the empty string still differs from a stored non-empty list, so "" is
                // saved and no address events are logged.
                if( DeviceParameters.MacAddresses == null ||
                    !DeviceParameters.MacAddresses.Equals( currentMacAddresses ) )
                {
                    SaveEventLogsToDatabase( eventLogs );
                    using( DbConnection conn = Database.DalFactory.GetDbConnection( DbConnectionString ) )
                    {
                        conn.Open();
                        var deviceParamsDb = new DeviceParametersDb( conn );
                        deviceParamsDb.UpdateSingleParameter( ParameterNamesDevice.MacAddresses, currentMacAddresses );
                        this.DeviceParameters.MacAddresses = currentMacAddresses;
                    }
                }

            }
        }

        /// <summary>
        /// Without database access, this returns an empty list rather than the input, so callers
        /// can tell nothing was saved.
        /// </summary>
        public List<WcfEventLog> SaveEventLogsToDatabase( List<WcfEventLog> logs )
        {
            if( SupportsDbAccess )
            {
                new EventLogGuiUpdater(logs)
                    .ManageUpdate( new LogInfo( DbConnectionString ), EventManager, true );
                return logs;
            }
            else
            {
                return new List<WcfEventLog>( 0 );
            }
        }

        /// <summary>
        /// Single-log form: it returns the same log when it is saved and null without database
        /// access.
        /// </summary>
        public WcfEventLog SaveEventLogToDatabase( WcfEventLog log )
        {
            if( SupportsDbAccess )
            {
                new EventLogGuiUpdater( new List<WcfEventLog>() { log } )
                    .ManageUpdate( new LogInfo( DbConnectionString ), EventManager, true );
                return log;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Every tick stores ProperShutdown false with the current UTC time and logged-in employee,
        /// so an exit that skips Dispose leaves false behind. Exceptions are only logged, so the
        /// timer keeps running.
        /// </summary>
        private void OnUpdateHeartbeatTimerElapsed()
        {
            try
            {
                if( SupportsDbAccess )
                {
                    using( DbConnection conn = Database.DalFactory.GetDbConnection( DbConnectionString ) )
                    {
                        conn.Open();
                        DeviceParameters.ProperShutdown = false;
                        DeviceParameters.LoggedInEmployeeId = CurrentEmployee?.Id;
                        DeviceParameters.HeartbeatTime = DateTime.UtcNow;

                        var deviceParamsDb = new DeviceParametersDb( conn );
                        deviceParamsDb.UpdateSingleParameter( ParameterNamesDevice.ProperShutdown,
                                                                null,
                                                                this.DeviceParameters.HeartbeatTime,
                                                                this.DeviceParameters.LoggedInEmployeeId,
                                                                null,
                                                                this.DeviceParameters.ProperShutdown );
                    }
                }
            }
            catch( Exception ex )
            {
                Log.Write( ex );
            }

        }

        private RepeatingTimer mPeriodicTimer;
        /// <summary>
        /// One minute. It is the heartbeat interval, and CheckForProperShutdown also uses it to
        /// estimate when an unclean stop happened.
        /// </summary>
        private const int PERIODIC_TIMER_REFRESH_MSECS = 60000;

        /// <summary>
        /// Reads the flags the last run left behind before the heartbeat overwrites them. Both
        /// checks and the timer run only with database access.
        /// </summary>
        private void CheckForProperShutdown()
        {
            this.ErrorHandlerFactory.Get( () =>
            {
                if( SupportsDbAccess )
                {
                    double msecSinceHeartbeat = PERIODIC_TIMER_REFRESH_MSECS;
                    // The failure time is estimated as the last heartbeat plus one period, capped
                    // at now. For example, a heartbeat at 10:00:00 with now at 10:30 gives
                    // 10:01:00, while a heartbeat at 10:00:00 with now at 10:00:30 gives 10:00:30.
                    var heartbeat = DeviceParameters.HeartbeatTime.AddMilliseconds( msecSinceHeartbeat );
                    DateTime now = DateTime.UtcNow;
                    var eventTime = heartbeat > now ? now : heartbeat;
                    // A stored id of -1 is treated as no employee for the power events.
                    int? employeeId = DeviceParameters.LoggedInEmployeeId == -1 ? null : DeviceParameters.LoggedInEmployeeId;

                    if( !DeviceParameters.ProperShutdown )
                    {
                        Log.Write( Log.Type.Warning, $"Improper shutdown detected, last recorded time {DeviceParameters.HeartbeatTime:g}, eventTime {eventTime:g}, employeeId {(employeeId?.ToString() ?? null)}" );
                        SaveEventLogToDatabase( PowerLogBuilder.FailedImproper( EventInfo, employeeId, eventTime ) );
                    }

                    if( !DeviceParameters.Locked )
                    {
                        Log.Write( Log.Type.Warning, $"Device not properly locked at last shutdown detected." );
                        SaveEventLogToDatabase( PowerLogBuilder.ShutdownUnlocked( EventInfo, employeeId, eventTime ) );
                    }

                    // One tick runs at once, so ProperShutdown is stored as false right away
                    // instead of a minute later.
                    mPeriodicTimer = new RepeatingTimer( OnUpdateHeartbeatTimerElapsed, PERIODIC_TIMER_REFRESH_MSECS );
                    OnUpdateHeartbeatTimerElapsed();
                    mPeriodicTimer.Start();
                }
            }, ConditionLocations.AbstractDeviceBase_CheckForProperShutdown ).Invoke();
        }
        #endregion PostSerialNumberValidate

        /// <summary>
        /// Only an update to the current contact triggers a reload. With no contact, the comparison
        /// with null is false and nothing is done.
        /// </summary>
        private void OnEmployeeUpdatedEvent( int employeeId )
        {
            if( employeeId == ContactEmployee?.Id )
            {
                if( SupportsDbAccess )
                {
                    using( DbConnection conn = Database.DalFactory.GetDbConnection( DbConnectionString ) )
                    {
                        conn.Open();
                        EmployeeDb empDb = new EmployeeDb( conn, false );
                        ContactEmployee = empDb.GetById( employeeId );
                    }
                }
            }
        }

        /// <summary>
        /// Every location update reloads the applied config for the device's own location; the full
        /// location reload runs only when the updated id is that location.
        /// </summary>
        private void OnLocationUpdated( int updatedId )
        {
            if( DeviceLocation == null )
            {
                return;
            }
            WcfConfig config;
            using( DbConnection conn = DalFactory.GetDbConnection( DbConnectionString ) )
            {
                conn.Open();
                WcfConfigGetter configGetter = new WcfConfigGetter( conn );
                config = configGetter.GetAppliedConfigForLocationId( DeviceLocation.Id );
            }
            // A null config keeps the current DeviceConfig when there is one; otherwise the
            // defaults are used, tied to the device location.
            if( config == null )
            {
                Log.Write( Log.Type.Warning, "NULL device config returned.  Assuming a pending update hasn't made it down yet." );
                if( DeviceConfig != null )
                {
                    Log.Write( Log.Type.Warning, "Retaining existing DeviceConfig values for now" );
                }
                else
                {
                    Log.Write( Log.Type.Warning, "DeviceConfig is null, using default for now" );
                    config = AbstractDeviceInitializer.GetDefaultDeviceConfig();
                    config.LocationId = DeviceLocation.Id;
                }
            }

            if( config != null )
            {
                mDefaultLanguage = config.Language;
                // The new default language is applied to the screen only while no employee is
                // logged in, so a logged-in employee keeps their language.
                if( !IsEmployeeLoggedIn )
                {
                    SetSelectedLanguage( mDefaultLanguage );
                }
                DeviceConfig = config;
            }
            if( updatedId == DeviceLocation?.Id )
            {
                InitializeDeviceLocationAndEventInfo();
            }
        }

        /// <summary>
        /// Replaces only the service parameters inside DeviceParameters, using a fresh read of the
        /// database.
        /// </summary>
        private void OnServiceParametersUpdated( WcfServiceParameters obj )
        {
            using( DbConnection conn = DalFactory.GetDbConnection( DbConnectionString ) )
            {
                conn.Open();
                DeviceParameters.ServiceParameters = new ServiceParametersDb( conn ).GetServiceParameters();
            }
        }

        public readonly ToolControlException mInitializationError;

        /// <summary>
        /// Non-null while a shutdown is in progress; OnShutdownRequest uses it to decide between
        /// starting a shutdown and cancelling one.
        /// </summary>
        private IShutdownHandler mCurrentShutdownHandler;
        /// <summary>
        /// The first request creates a handler and starts the shutdown. A NamedPipeServiceEnd
        /// request is ignored, and a SoftwareUpdate request under an attached debugger only shows a
        /// message.
        /// </summary>
        protected void OnShutdownRequest( ShutdownRequestInfo requestInfo )
        {
            if( mCurrentShutdownHandler == null )
            {
                if( requestInfo.ShutdownMode == ShutdownTypes.NamedPipeServiceEnd )
                {
                    //NamedPipeServerGen4 has a weird circumstance where a ToolBoss GUI can send this
                    //request by itself, with no paired ToolBoss service running.  If that occurs, return
                    return;
                }
                else if( requestInfo.ShutdownMode == ShutdownTypes.SoftwareUpdate &&
                    System.Diagnostics.Debugger.IsAttached )
                {
                    new MessageOverlayVM( "Software update shutdown suppressed due to debugging session", this ).Launch();
                    return;
                }
                else
                {
                    mCurrentShutdownHandler = GetShutdownHandler( requestInfo );
                    mCurrentShutdownHandler.Shutdown();
                }
            }
            else
            {
                //if we are in the process of shutdown, allow it to be cancelled in-process
                //this is if someone requests a shutdown manually on the GUI, then tries ot
                //place a service call, or something.  We don't want to interrupt the GUI
                //in terms of shutdown to service some request that shouldn't be allowed, such
                //as a service call.  Service calls should be denied in-process here, but will
                //happpen again once the shutdown is completed.  Service calls cause a reboot
                //so that service code is loaded.
                bool wasCancelled = mCurrentShutdownHandler.CancelShutdown( requestInfo );
                if( wasCancelled )
                {
                    mCurrentShutdownHandler = null;
                    Log.Write( "In process shutdown successfully cancelled" );
                    // The handler is already cleared, so this re-entry takes the first branch and
                    // starts a shutdown for the new request.
                    this.OnShutdownRequest( requestInfo );
                }
                else
                {
                    Log.Write( "In process shutdown could NOT be cancelled" );
                }
            }
        }

        /// <summary>
        /// Only logs and disposes; any real shutdown handling runs through the handlers from
        /// OnShutdownRequest.
        /// </summary>
        public virtual void Shutdown()
        {
            Log.Write("Shutting down");
            Dispose();
        }


        /// <summary>
        /// The recovery file is rewritten when it is missing or does not match the current
        /// parameters. A write failure is only logged, so start-up continues.
        /// </summary>
        protected void UpdateDeviceRecoveryInfo()
        {
            DeviceRecoveryInfo deviceRecovery = DeviceRecoveryInfo.GetFromFile();
            if( deviceRecovery == null || !deviceRecovery.IsMatchToDeviceParameters( DeviceParameters ) )
            {
                //Device recovery file is updated on device setup _except_ pre-loaded gen4 boxes, updating here ensures
                //all pre-loaded boxes will be on CTR.  On dev boxes this prevents the diagnostics interface from going to bed.
                Log.Write( Log.Type.Warning, "Device recovery file does not exist or does not match device parameters, updating" );
                try
                {
                    new DeviceRecoveryInfo( DeviceParameters ).WriteToFile();
                }
                catch( Exception ex )
                {
                    Log.Write( ex );
                }
            }
            else
            {
                Log.Write( "Verified device recovery info" );
            }
        }

        /// <summary>
        /// Deletes all files in the service join export directory (if it exists)
        /// </summary>
        private void ClearServiceJoinExportDirectory()
        {
            // The search is recursive but deletes files only; subdirectories stay. The first file
            // that fails to delete throws a ToolControlException, which stops the remaining
            // deletes and ends InitializeInner.
            FileTypesLocator loc = new FileTypesLocator( FileTypes.ServiceJoinExport, false );
            string dir = loc.Directory;
            if( System.IO.Directory.Exists( dir ) )
            {
                string[] files = System.IO.Directory.GetFiles( dir, "*.*", SearchOption.AllDirectories );

                foreach( var filename in files )
                {
                    try
                    {
                        Log.Write( Log.Type.Warning, "Removing file " + filename );
                        File.Delete(filename);
                    }
                    catch( Exception deleteEx )
                    {
                        Log.Write( Log.Type.Critical, $@"Failed during ServiceJoin cleanup of file {filename}: {deleteEx}" );
                        throw new ToolControlException( new ConditionInfo( ConditionCodes.ServiceJoinDidNotDelete, ConditionLocations.AbstractDeviceBase_ServiceJoinCleanup, filename.ToString() ) );
                    }
                }
            }
        }
    }
}
