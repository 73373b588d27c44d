/*
 * Holds the shared runtime state of a GUI: factories and services built by a platform builder, the
 * current employee, location and language, a stream token kept alive by a repeating timer, and the
 * overlay and sound managers. The constructor creates the event aggregator first and the error
 * handler factory before the command factory, because later members depend on them, and it hands
 * itself to the platform handler last. SetCurrentEmployee drives a fixed sequence: the employee
 * and language change, then the ID card, event info and nag setting are updated, and
 * CurrentEmployeeUpdatedEvent is published at the end. Dispose releases each owned member once and
 * detaches from log rollover.
 */
using Common;
using Common.Timers;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Threading;
using ToolControlSystem;
using ToolControlSystem.Enums;
using static ToolControlSystem.Events;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Common.EventAggregator;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Events;
using GuiShared.Printers;
using GuiShared.ViewModels;
using GuiShared.ServiceInterface;
using Exception = System.Exception;
using String = System.String;

namespace GuiShared
{
    public abstract class AbstractDisplayManagerBase : NotifyPropertyChangedBase, IDisplayManagerBase, IStreamingInfo
    {
        #region Member Variables and Properties...
        public IEventAggregator EventManager { get; }
        public IErrorHandlerFactory ErrorHandlerFactory { get; }
        public ICommandFactory CommandFactory { get; }
        public IObservableCollectionFactory ObservableCollectionFactory { get; }
        public virtual IAdminClientService ServiceInterface { get; protected set; }
        public virtual IFileStreamService StreamInterface { get; protected set; }

        private string mStreamToken = null;
        /// <summary>
        /// Each assignment restarts the renewal timer, and null stops it; the renewal callback
        /// assigns the property itself, so renewals keep repeating while a token is present.
        /// </summary>
        public string StreamToken
        {
            get { return mStreamToken;}
            set
            {
                mStreamToken = value;

                // stop the current renewal timer; if we have a non-null stream token, start a new renewal timer...
                mStreamTokenRenewalTimer?.Stop();
                if (value != null)
                {
                    mStreamTokenRenewalTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Runs on the timer; a failed request is logged and swallowed, leaving the old token in
        /// place.
        /// </summary>
        private void OnStreamTokenTimerExpired()
        {
            try
            {
                if (ServiceInterface != null)
                {
                    Log.Write("Renewing stream token");
                    ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => { StreamToken = ServiceInterface.StreamTokenRequest(); });
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        public DbConnectionStringBuilder DbConnectionString { get; }

        /// <summary>
        /// Starts as the locked placeholder employee, so IsEmployeeLoggedIn is false until someone
        /// logs in.
        /// </summary>
        private WcfEmployee mCurrentEmployee = EmployeeDefaults.EmployeeLocked;
        public WcfEmployee CurrentEmployee
        {
            get { return mCurrentEmployee; }
            // Compares by reference, so assigning an equal but distinct employee object still
            // notifies. The field is set before the platform handler is called, and the handler
            // sees the new value.
            private set
            {
                if (ReferenceEquals(value, mCurrentEmployee))
                    return;

                mCurrentEmployee = value;
                mPlatformSpecificOperationsHandler.OnCurrentEmployeeChanging(mCurrentEmployee);
                OnPropertyChanged(nameof(CurrentEmployee));
                OnPropertyChanged(nameof(IsEmployeeLoggedIn));
            }
        }

        private WcfLocation mCurrentLocation;
        public WcfLocation CurrentLocation
        {
            get { return mCurrentLocation; }
            set
            {
                if (ReferenceEquals(value, mCurrentLocation)) return;

                mCurrentLocation = value;
                OnPropertyChanged(nameof(CurrentLocation));
            }
        }

        public virtual WcfServiceInfo ServiceInfo { get; protected set; }

        private Languages mSelectedLanguage = Languages.English;
        public Languages SelectedLanguage
        {
            get => mSelectedLanguage;
            // The equality check keeps CultureChangedEvent from being republished when the
            // language is unchanged.
            protected set
            {
                if (mSelectedLanguage == value)
                {
                    return;
                }

                mSelectedLanguage = value;
                Log.Write($"Changing selected language to {value}");

                mPlatformSpecificOperationsHandler.SetUiCultureOsSpecific(mSelectedLanguage);
                EventManager.GetEvent<CultureChangedEvent>().Publish(value);
            }
        }

        public GuiTypes GuiType { get; }
        public ApplicationTypes ApplicationType { get; }
        /// <summary>
        /// False both for null and for an employee whose Id matches the locked placeholder.
        /// </summary>
        public bool IsEmployeeLoggedIn => CurrentEmployee != null && CurrentEmployee.Id != EmployeeDefaults.EmployeeLocked.Id; 

        public virtual string SystemIdentifier => GuiType.ToString();
        public EventLogInfo EventInfo { get; protected set; } = new EventLogInfo();

        public UserDefinedFieldCacheManager UserDefinedFieldCache { get; protected set; }

        public ServiceOperationWrapper ServiceWrapper { get; }

        public OverlayManager Overlay { get; private set; }
        public bool IsOverlayShowing(AbstractOverlayBaseVM ignoredOverlay = null) => Overlay.IsOverlayShowing(ignoredOverlay);

        public virtual List<PrinterConfig> Printers { get; } = new List<PrinterConfig>();
        public IAbstractIdCard<WcfEmployee> CurrentEmployeeIdCardVM { get; protected set; }
        public virtual IEmbeddedDisplayManager EmbeddedDisplay { get; protected set; }
        public virtual bool CanDisplayQrCodes { get; } = true;

        protected Languages mDefaultLanguage = Languages.English;
        protected virtual AudioAlertLevel SoundManagerNagLevel { get; } = AudioAlertLevel.Off;

        public Mutex ProgramMutex { get; }

        #region Constructor, Destructor...

        /// <summary>
        /// Order matters: the event aggregator exists before anything that may publish, and the
        /// platform handler is attached only after every member is built.
        /// </summary>
        protected AbstractDisplayManagerBase(ApplicationTypes applicationType, GuiTypes guiType, DbConnectionStringBuilder dbConnectionString,
            Mutex mutex, IDisplayManagerBaseBuilder platformSpecificBuilder, IDisplayManagerBaseOperations platformSpecificOperationsHandler,
            bool enableTestMode = false, bool enableStandAloneMode = false)
        {
            ProgramMutex = mutex;
            ApplicationType = applicationType;
            GuiType = guiType;
            DbConnectionString = dbConnectionString;

            mStartUpTime = DateTime.Now;
            mPlatformSpecificOperationsHandler = platformSpecificOperationsHandler;

            EventManager = platformSpecificBuilder.CreateEventAggregator();

            ErrorHandlerFactory = platformSpecificBuilder.CreateErrorHandlerFactory(this);
            CommandFactory = platformSpecificBuilder.CreateCommandFactory(ErrorHandlerFactory);

            ObservableCollectionFactory = platformSpecificBuilder.CreateObservableCollectionFactory();
            platformSpecificBuilder.SetupNotifyPropertyChangedBase();

            var testModeWithoutDb = enableTestMode && dbConnectionString == null;
            // The cache is put in its disabled mode whenever there is no connection string or the
            // GUI type has no device database.
            UserDefinedFieldCache = new UserDefinedFieldCacheManager(this, testModeWithoutDb || dbConnectionString == null || !guiType.HasDeviceDb());

            // Bug 18078 - eval math to 60 spaced minutes to deal with changed times of timer expiration (factor: 8 min) then convert to ms, but to fit it in
            // an int keep it to minutes and then convert.
            var renewalMinutes = Math.Min(120, 60) - 8;
            // Math.Min(120, 60) - 8 = 52 minutes, so the period is 52 * 60 * 1000 = 3,120,000 ms,
            // which fits in an int.
            mStreamTokenRenewalTimer = new RepeatingTimer(OnStreamTokenTimerExpired, renewalMinutes * 60 * 1000);

            ServiceWrapper = platformSpecificBuilder.CreateServiceOperationWrapper(this);

            // In test mode without stand-alone mode Overlay stays null, so IsOverlayShowing needs
            // one of those modes.
            if (enableStandAloneMode || !enableTestMode)
            {
                Overlay = new OverlayManager(this, GuiType);
            }

            mSoundManager = platformSpecificBuilder.CreateSoundManager(this);

            mPlatformSpecificOperationsHandler.Attach(this, enableTestMode);
            // Dispose removes this handler again.
            Log.LogRolloverEvent += OnLogRollover;
        }

        private readonly DateTime mStartUpTime;
        protected IDisplayManagerBaseOperations mPlatformSpecificOperationsHandler;

        private RepeatingTimer mStreamTokenRenewalTimer;

        /// <summary>
        /// Each member is disposed and then nulled, so a second call skips the ones already
        /// released. The log is flushed last, after the rollover handler is detached.
        /// </summary>
        public virtual void Dispose()
        {
            if(mPlatformSpecificOperationsHandler != null)
            {
                mPlatformSpecificOperationsHandler.Dispose();
                mPlatformSpecificOperationsHandler = null;
            }

            if(mStreamTokenRenewalTimer != null)
            {
                mStreamTokenRenewalTimer.Dispose();
                mStreamTokenRenewalTimer = null;
            }

            UserDefinedFieldCache?.Dispose();
            UserDefinedFieldCache = null;

            if (Overlay != null)
            {
                Overlay.Dispose();
                Overlay = null;
            }

            if (mSoundManager != null)
            {
                mSoundManager.Dispose();
                mSoundManager = null;
            }

            if (CurrentEmployeeIdCardVM != null)
            {
                CurrentEmployeeIdCardVM.Dispose();
                CurrentEmployeeIdCardVM = null;
            }

            if (EmbeddedDisplay != null)
            {
                EmbeddedDisplay.Dispose();
                EmbeddedDisplay = null;
            }

            Log.LogRolloverEvent -= OnLogRollover;
            Log.Flush();
        }

        #endregion

        #endregion

        #region SetCurrentEmployee(), Change Language

        /// <summary>
        /// A null employee means locked: the language falls back to mDefaultLanguage and EventInfo
        /// loses the employee id. Publishing comes last, so subscribers such as the logout monitor
        /// see the fully updated state.
        /// </summary>
        public void SetCurrentEmployee(WcfEmployee currentEmployee)
        {
            Log.Write($"Current Employee changing from {CurrentEmployee?.Id}/{CurrentEmployee?.DisplayName} to {currentEmployee?.Id}/{currentEmployee?.DisplayName}");

            CurrentEmployee = currentEmployee;
            SelectedLanguage = currentEmployee?.Language ?? mDefaultLanguage;

            try
            {
                // An ID card failure is logged and does not stop the rest of the update.
                CurrentEmployeeIdCardVM?.ChangeSelection(currentEmployee);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            // For example, a null employee or the locked placeholder both give the placeholder Id
            // here and clear the event employee id.
            if ((currentEmployee?.Id ?? EmployeeDefaults.EmployeeLocked.Id) == EmployeeDefaults.EmployeeLocked.Id)
            {
                EventInfo.CurrentEmployeeId = null;
            }
            else
            {
                EventInfo.CurrentEmployeeId = currentEmployee.Id;
            }

            // When locked, nagging is on only for EscalateUntilMyAction; when logged in, it is on
            // for any level except Off. With the default level Off, nagging stays off in both
            // cases.
            if ((currentEmployee?.Id ?? EmployeeDefaults.EmployeeLocked.Id) == EmployeeDefaults.EmployeeLocked.Id)
            {
                mSoundManager?.ChangeNagSetting(SoundManagerNagLevel == AudioAlertLevel.EscalateUntilMyAction);
            }
            else
            {
                mSoundManager?.ChangeNagSetting(SoundManagerNagLevel != AudioAlertLevel.Off);
            }

            mPlatformSpecificOperationsHandler.LoadCurrentEmployeeCustomizationOptions();

            EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Publish(currentEmployee);
        }

        public virtual void SetCurrentLocation(WcfLocation location)
        {
            CurrentLocation = location;

            EventManager.GetEvent<CurrentLocationUpdatedEvent>().Publish(CurrentLocation);
        }
        #endregion

        #region Log Rollover

        /// <summary>
        /// Wrapped in the error handler factory and invoked immediately, so a failure while
        /// building the details is handled there rather than inside the logger's rollover.
        /// </summary>
        private void OnLogRollover()
        {
            ErrorHandlerFactory.Get(() =>
            {
                var logInfo = new StringBuilder();
                AddLogRolloverDetails(logInfo);
                Log.Write(logInfo.ToString());
            }, ConditionLocations.UnknownApplicationError).Invoke();
        }

        /// <summary>
        /// Subclasses can append more lines; they should call the base to keep the common ids,
        /// startup time, culture and OS details.
        /// </summary>
        protected virtual void AddLogRolloverDetails(StringBuilder logInfo)
        {
            logInfo.AppendLine(LogExtensions.CommonIdInfoString);
            logInfo.AppendLine($"{nameof(mStartUpTime)} (local): {mStartUpTime}");
            logInfo.AppendLine($"CurrentEmployee: {CurrentEmployee?.Id ?? EmployeeDefaults.EmployeeLocked.Id}  {CurrentEmployee?.DisplayName}");
            if (EventInfo != null)
            {
                logInfo.AppendLine(EventInfo?.LogInfo());
            }

            if (FileTypesLocator.ProgramDataFolderOverride != null)
                logInfo.AppendLine($"Program data folder override is {FileTypesLocator.ProgramDataFolderOverride}");
            logInfo.AppendLine(LogExtensions.CultureInfoString);

            logInfo.AppendLine(LogExtensions.OsVersionInfo);
        }

        #endregion

        #region Abstracts and Virtuals For Platform Specific Developemnt...
        private ISoundManager mSoundManager;
        public ISoundManager SoundManager => mSoundManager;

        public object GetResource(string resourceName) => mPlatformSpecificOperationsHandler.GetResource(resourceName);

        #endregion
    }
}
