/*
 * Runs a device's UI-side lifecycle as a state machine guarded by a lock. The constructor wires
 * event subscriptions, commands and monitors, creates the hardware interface and starts its
 * asynchronous initialization, and the initialization callback requests the first real state.
 * Log-in scans, log-out commands, diagnostics requests, shutdown requests and spontaneous lock
 * changes all go through RequestStateChange, which decides under mStateChangeLock whether a move
 * is allowed and may start a log-in, log-out or shutdown that reports back through callbacks.
 * Those callbacks call RequestStateChange again, so requesting Idle is where a deferred shutdown,
 * a waiting diagnostics request or a queued log-in gets picked up. Derived classes supply the
 * hardware, the log-in and log-out processes, and the virtual policy hooks.
 */
using Common;
using Common.EventAggregator.Events;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using GuiShared.ViewModels;
using Common.Timers;
using System.Windows.Input;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.LogoutMonitor;
using Database;
using Database.Update;
using GuiShared.Device.Login;
using GuiShared.Events;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.EventLog.Events.Device;

namespace GuiShared.Device
{
    /// <summary>
    /// Base for device state managers. Derived classes implement the abstract hardware, log-in,
    /// log-out, menu and dispose members, and may override the virtual hooks that
    /// RequestStateChange consults.
    /// </summary>
    public abstract class AbstractDeviceStateManagerBase : NotifyPropertyChangedBase, IStateManagerBase, IDisposable
    {
        /// <summary>
        /// Shared device context: the event aggregator, command factory, connection string, device
        /// parameters and session calls are all reached through it.
        /// </summary>
        protected readonly IDeviceInfoBase mDeviceInfoBase;
        /// <summary>
        /// Copied from SupportsDbAccess in the constructor. It gates the permission checker, the
        /// battery monitor, the database status writes and StartSession, which throws when it is
        /// false.
        /// </summary>
        protected bool mDbAvailable;
        /// <summary>
        /// Created only when the database is available, and disposed and nulled in Dispose.
        /// </summary>
        private AbstractLogInPermissionChecker mLoginChecker;
        /// <summary>
        /// Invoked at the end of OnInitHardwareResult, after the first state has been requested;
        /// may be null.
        /// </summary>
        private Action mInitCompleteCallback;

        /// <summary>
        /// Available has the same value as Idle, so it is not a separate state. Initializing is
        /// explicitly 0 and is the field's starting value.
        /// </summary>
        public enum StateManagerStates
        {
            Initializing=0,
            Idle, 
            LoggingIn,
            LoggedIn,
            LoggingOut,
            ShuttingDown,
            Diagnostics,
            DeviceUnsecured,
            DeviceReserved,
            Available = Idle
        }

        /// <summary>
        /// Stays Initializing until OnInitHardwareResult requests the first real state;
        /// Reinitialize sets it back.
        /// </summary>
        private StateManagerStates mCurrentState = StateManagerStates.Initializing;
        /// <summary>
        /// State that a failed log-in returns to. It is captured when a log-in is requested and
        /// reset to Idle whenever Idle is requested or a failed log-in has returned.
        /// </summary>
        private StateManagerStates mLogInFailReturnState = StateManagerStates.Idle;
        /// <summary>
        /// Makes the check of the current state and the transition a single step in
        /// RequestStateChange and CancelShutdown. C# locks are re-entrant, so a callback that runs
        /// synchronously on the same thread and calls RequestStateChange again does not deadlock.
        /// </summary>
        private readonly object mStateChangeLock = new object();
        /// <summary>
        /// Set when a log-in bypassed hardware or accepted a hardware error. It lets a failed
        /// log-out still count as complete and makes IsNonStandardLogIn true.
        /// </summary>
        protected bool mLoggedInWithHardwareError = false;

        public virtual bool SupportsAudit { get; } = false;

        /// <summary>
        /// Order matters. The checker and battery monitor depend on the database flag, the
        /// auto-logout monitor must exist before its events are hooked, and the hardware interface
        /// must exist before the battery monitor is bound to it. InitHardware runs last because its
        /// result handler uses everything set up here.
        /// </summary>
        protected AbstractDeviceStateManagerBase(IDeviceInfoBase deviceInfoBase, bool isTestMode=false, Action initCompleteCallback=null)
        {
            mDeviceInfoBase = deviceInfoBase;
            mDbAvailable = deviceInfoBase.SupportsDbAccess;
            mInitCompleteCallback = initCompleteCallback;
            if (mDbAvailable)
            {
                mLoginChecker = CreateLogInPermissionChecker(mDeviceInfoBase);
                // The battery monitor is built only for a device with a serial number, so
                // BatteryMonitor can stay null and every use of it checks for null.
                if (mDeviceInfoBase.Device?.SerialNumber != null)
                {
                    BatteryMonitor = new BatteryStatusMonitor(mDeviceInfoBase);
                }
            }
            mAutoLogoutMonitor = CreateAutoLogOutMonitor();
            mAutoLogoutMonitor.InactivityTimeoutEvent += OnInactivityTimeout;
            mAutoLogoutMonitor.DrawerOrDoorOpenTimeoutEvent += OnDeviceOpenTimeout;
            mAutoLogoutMonitor.TimeoutConditionClearedEvent += OnAutoLogoutTimeoutConditionCleared;
            // Subscribed without the UI-thread option that the later subscriptions pass.
            mDeviceInfoBase.EventManager.GetEvent<SoftwareUpdatePendingEvent>().Subscribe(OnSoftwareUpdatePending);
            mDeviceInfoBase.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdated, ThreadOption.UIThread, true);
            MenuCommand = mDeviceInfoBase.CommandFactory.Create(MenuCommandExecute, ConditionLocations.MenuButton, HandlerType.DisplayOverlay_Background);
            // The command is given this manager and a selector for SupportsLogout;
            // OnInactivityTimeout checks CanExecute before executing it.
            LogOutCommand = mDeviceInfoBase.CommandFactory.Create(x => LogOutCommandExecute(), this, x => x.SupportsLogout, x => x, ConditionLocations.All);
            // Sets the initial IsConnectedToService value; OnToolUpdated refreshes it later.
            RefreshIsConnectedToService();
            HardwareInterface = CreateHwInterface(mDeviceInfoBase, isTestMode);
            mDeviceInfoBase.EventManager.GetEvent<BatteryStatusUpdatedEvent>().Subscribe(OnBatteryStatusUpdated, ThreadOption.UIThread, true);
            // The monitor is bound to hardware only here because the hardware interface is created
            // after the monitor.
            BatteryMonitor?.SetHardwareInterface(HardwareInterface);
            // Log-in scans are received from this point, but with the default
            // AllowStateChangeToLoggingIn they cannot enter LoggingIn until initialization has
            // left Initializing.
            mDeviceInfoBase.EventManager.GetEvent<LogInStartEvent>().Subscribe(OnLogInRequested, ThreadOption.UIThread, true);
            // Starts initialization; OnInitHardwareResult finishes the setup when the hardware
            // reports back.
            InitHardware();
        }

        /// <summary>
        /// Detaches from every event subscribed in the constructor and in OnInitHardwareResult,
        /// disposes the owned monitors, then lets the derived class release its own resources.
        /// </summary>
        public virtual void Dispose()
        {
            // Unsubscribe from events
            mDeviceInfoBase.EventManager.GetEvent<LogInStartEvent>().Unsubscribe(OnLogInRequested);
            mDeviceInfoBase.EventManager.GetEvent<BatteryStatusUpdatedEvent>().Unsubscribe(OnBatteryStatusUpdated);
            mDeviceInfoBase.EventManager.GetEvent<SoftwareUpdatePendingEvent>().Unsubscribe(OnSoftwareUpdatePending);
            mDeviceInfoBase.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdated);
            // This subscription is made in OnInitHardwareResult, not in the constructor.
            mDeviceInfoBase.EventManager.GetEvent<SpontaneousLockStateChangeEvent>().Unsubscribe(OnSpontaneousLockStateChangeEvent);

            if (mLoginChecker != null)
            {
                mLoginChecker.Dispose();
                mLoginChecker = null;
            }

            // BatteryMonitor is get-only, so it is disposed but the reference stays.
            if (BatteryMonitor != null)
            {
                BatteryMonitor.Dispose();
            }

            if (mAutoLogoutMonitor != null)
            {
                mAutoLogoutMonitor.DrawerOrDoorOpenTimeoutEvent -= OnDeviceOpenTimeout;
                mAutoLogoutMonitor.InactivityTimeoutEvent -= OnInactivityTimeout;
                mAutoLogoutMonitor.TimeoutConditionClearedEvent -= OnAutoLogoutTimeoutConditionCleared;
                mAutoLogoutMonitor.Dispose();
            }

            DeviceSpecificDispose();
        }

        /// <summary>
        /// Called from the base constructor, so an override runs before the derived class's
        /// constructor body has run.
        /// </summary>
        protected virtual AutoLogoutMonitor CreateAutoLogOutMonitor()
        {
            return new AutoLogoutMonitor(mDeviceInfoBase);
        }

        #region basic state change code

        public ICommand MenuCommand { get; }
        public ICommand LogOutCommand { get; }

        /// <summary>
        /// The private setter logs the old and new values and calls OnCurrentStateChanged
        /// synchronously. It performs no transition checks; the value is assigned in
        /// RequestStateChange and in Reinitialize.
        /// </summary>
        protected StateManagerStates CurrentState 
        { 
            get => mCurrentState; 
            private set 
            { 
                StateManagerStates oldState = mCurrentState;
                Log.Write($"Current State changed from {mCurrentState} to {value}");
                mCurrentState = value;
                OnCurrentStateChanged(mCurrentState, oldState);
            }
        }

        /// <summary>
        /// Runs after each assignment. When the assignment comes from RequestStateChange, overrides
        /// run while mStateChangeLock is held.
        /// </summary>
        protected virtual void OnCurrentStateChanged(StateManagerStates newState, StateManagerStates oldState)
        {
        }

        /// <summary>
        /// Requests a state change to the specified new state
        /// </summary>
        // when going to a new state, call this to do any specific handling necessary for the new state as well as this base class as appropriate
        protected bool RequestStateChange(StateManagerStates newState)
        {
            // True only when the requested state was entered directly. Paths that start a log-out,
            // a log-in, a shutdown or a delayed diagnostics request return false, even though the
            // state may have changed.
            bool changed = false;
            lock (mStateChangeLock)
            {
                // Once ShuttingDown is entered, no request leaves it; only Reinitialize resets the
                // state.
                if (CurrentState != StateManagerStates.ShuttingDown)
                {
                    switch (newState)
                    {
                        // Requesting Idle first takes and clears the queued employee, then checks
                        // in priority order: a deferred shutdown, a waiting diagnostics request, a
                        // device-specific idle log-in, then a queued employee when immediate user
                        // change is supported. Idle itself is entered only when none of these
                        // applies.
                        case StateManagerStates.Idle:
                            // Kept in a local before clearing the field so a user queued by the
                            // LoggedIn-to-LoggingIn swap can still be logged in below.
                            WcfEmployee pendingEmployee = mPendingLoginEmployee;
                            mPendingLoginEmployee = null;
                            mLogInFailReturnState = StateManagerStates.Idle;
                            if (mShutdownRequested)
                            {
                                CurrentState = StateManagerStates.ShuttingDown;
                                // Carries out a shutdown that the ShuttingDown case deferred
                                // because the state was not Idle at the time.
                                InitiateShutdown();
                            }
                            else if (mStartDiagnosticsCallback != null) // other diagnostics preempt the log in process
                            {
                                CurrentState = StateManagerStates.Diagnostics;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.Ok);
                                mStartDiagnosticsCallback = null;
                            }
                            else if (DeviceSpecificIdleLogin(OnLogInProcessComplete))
                            {
                                CurrentState = StateManagerStates.LoggingIn;
                            }
                            else if (SupportsLoggedInUserImmediateChange && pendingEmployee != null)
                            {
                                CurrentState = StateManagerStates.LoggingIn;
                                StartLogInProcess(pendingEmployee, OnLogInProcessComplete);
                            }
                            else
                            {
                                CurrentState = StateManagerStates.Idle;
                                changed = true;
                                // Publishes the false request with the same "logged in" reason for
                                // which entering LoggingIn published true.
                                if (SuppressLogInEventsWhileLoggedIn)
                                {
                                    mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, "logged in", nameof(AbstractDeviceStateManagerBase)));
                                }
                                // Re-checks an update that arrived while the device was busy,
                                // because the default SafeToStartUpdateRestart prompts only in
                                // Idle.
                                OnSoftwareUpdatePending(mSoftwareUpdatePending);
                            }
                            break;
                        case StateManagerStates.LoggingIn:
                            // The default allows only Idle; overrides can allow more states.
                            if (AllowStateChangeToLoggingIn(CurrentState))
                            {
                                CurrentState = StateManagerStates.LoggingIn;

                                if (SuppressLogInEventsWhileLoggedIn)
                                {
                                    mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "logged in", nameof(AbstractDeviceStateManagerBase)));
                                }
                                changed = true;
                            }
                            else if (CurrentState == StateManagerStates.LoggedIn && SupportsLoggedInUserImmediateChange)
                            {
                                CurrentState = StateManagerStates.LoggingOut;
                                StartLogOutProcess(OnLogOutProcessComplete);
                            }
                            else
                            {
                                // A refused request clears the pending employee so
                                // OnLogInRequested accepts the next scan.
                                mPendingLoginEmployee = null;
                            }
                            break;
                        case StateManagerStates.LoggedIn:
                            // LoggingOut is accepted as a source because OnLogOutProcessComplete
                            // requests LoggedIn when a log-out fails.
                            if (CurrentState == StateManagerStates.LoggingIn || CurrentState == StateManagerStates.LoggingOut)
                            {
                                CurrentState = StateManagerStates.LoggedIn;
                                changed = true;
                            }
                            break;
                        case StateManagerStates.LoggingOut:
                            // Only a logged-in user can be logged out; from any other state the
                            // request is ignored and false is returned.
                            if (CurrentState == StateManagerStates.LoggedIn)
                            {
                                CurrentState = StateManagerStates.LoggingOut;
                                changed = true;
                                StartLogOutProcess(OnLogOutProcessComplete);
                            }
                            break;
                        case StateManagerStates.Diagnostics:
                            // An immediate start answers the caller with Ok. A delayed start keeps
                            // the callback, and with the default hook it logs the user out so Idle
                            // later starts diagnostics. Otherwise the caller is answered with
                            // DeviceBusy.
                            if (SupportsDiagnosticsImmediateStart(CurrentState))
                            {
                                CurrentState = StateManagerStates.Diagnostics;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.Ok);
                                mStartDiagnosticsCallback = null;
                                changed = true;
                            }
                            else if (SupportsDiagnosticsDelayedStart(CurrentState, out bool triggerLogout))
                            {
                                // Clears any queued employee so no new user is logged in while
                                // diagnostics wait.
                                mPendingLoginEmployee = null;
                                if (triggerLogout)
                                {
                                    CurrentState = StateManagerStates.LoggingOut;
                                    StartLogOutProcess(OnLogOutProcessComplete);
                                }
                            }
                            else
                            {
                                Log.Write($"Current state of {CurrentState} does not support transition to diagnostics");
                                changed = false;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.DeviceBusy);
                                mStartDiagnosticsCallback = null;
                            }
                            break;
                        case StateManagerStates.ShuttingDown:
                            // Only Idle shuts down at once. From other states the request is
                            // remembered in mShutdownRequested and carried out the next time Idle
                            // is requested, unless the emergency or immediate-log-out options cut
                            // the wait short.
                            if (CurrentState == StateManagerStates.Idle)
                            {
                                CurrentState = StateManagerStates.ShuttingDown;
                                changed = true;
                                InitiateShutdown();
                            }
                            else if (!mShutdownRequested)
                            {
                                Log.Write($"Shutdown requested, current state {CurrentState} does not support immediate shutdown");
                                mShutdownRequested = true;
                                if (mEmergencyShutdown)
                                {
                                    Log.Write(Log.Type.CRITICAL_FAULT_RECOVERY, "Emergency shutdown requested, going straight to shutdown");
                                    CurrentState = StateManagerStates.ShuttingDown;
                                    changed = true;
                                    InitiateShutdown();
                                }
                                else if (mImmediateLogoutForShutdown && SupportsLogout && CurrentState == StateManagerStates.LoggedIn)
                                {
                                    Log.Write(Log.Type.CRITICAL_FAULT_RECOVERY, "Immediately logging out current user to allow shutdown");
                                    // Starts a log-out from LoggedIn; the deferred shutdown then
                                    // runs when Idle is later requested.
                                    LogOutCommandExecute();
                                }
                            }
                            break;
                        case StateManagerStates.DeviceUnsecured:
                            // EnterDeviceUnsecuredMode starts securing the hardware before this
                            // state is assigned.
                            if (EnterDeviceUnsecuredMode(CurrentState))
                            {
                                changed = true;
                                CurrentState = StateManagerStates.DeviceUnsecured;
                            }
                            break;
                        case StateManagerStates.DeviceReserved:
                            if (EnterDeviceReservedMode(CurrentState))
                            {
                                changed = true;
                                CurrentState = StateManagerStates.DeviceReserved;
                            }
                            break;
                        // Initializing cannot be requested; Reinitialize assigns it directly.
                        case StateManagerStates.Initializing:
                            break;
                    }
                }
                else
                {
                    Log.Write($"Requested state change to {newState} ignored because current state is shutting down");
                }
                return changed;
            }
        }

        #endregion // basic state change code

        #region login

        /// <summary>
        /// Employee whose log-in has been requested or queued. While it is non-null,
        /// OnLogInRequested ignores new scans, so each path that finishes or abandons a log-in
        /// clears it.
        /// </summary>
        private WcfEmployee mPendingLoginEmployee = null;
        protected WcfEmployee PendingLoginEmployee => mPendingLoginEmployee;

        /// <summary>
        /// Received when a log in barcode is scanned, will handle the actual log-in
        /// Handles start request or the request pending should log-in be allowed because another state need to finish
        /// </summary>
        private void OnLogInRequested(WcfEmployee pendingEmployee)
        {
            // Scans are ignored while one is pending. The current state is saved as the state to
            // return to on failure; for example, a failed log-in requested from Idle goes back to
            // Idle.
            if (mPendingLoginEmployee == null)
            {
                mPendingLoginEmployee = pendingEmployee;
                mLogInFailReturnState = CurrentState;
                // The log-in starts only when the state actually became LoggingIn; the user-change
                // branch returns false and leaves the log-in to the Idle case.
                if (RequestStateChange(StateManagerStates.LoggingIn))
                {
                    StartLogInProcess(mPendingLoginEmployee, OnLogInProcessComplete);
                }
            }
        }

        /// <summary>
        /// Indicates if a state change to logging in is allowed, part of <see cref="RequestStateChange(StateManagerStates)"/>
        /// </summary>
        /// <returns>true if the state change to logging in is allowed</returns>
        protected virtual bool AllowStateChangeToLoggingIn(StateManagerStates currentState)
        {
            // With this default, Diagnostics, DeviceUnsecured and every state except Idle refuse
            // the log-in.
            return currentState == StateManagerStates.Idle;
        }

        /// <summary>
        /// Kicks off a log in
        /// </summary>
        protected abstract void StartLogInProcess(WcfEmployee logInEmployee, Action<LogInCompleteData> callback);

        /// <summary>
        /// Completion callback passed to StartLogInProcess. It clears the pending employee first so
        /// a new scan can be accepted whatever the outcome. Success moves to LoggedIn and starts
        /// the session; a hard error shows the restart overlay and leaves the state as it is; any
        /// other failure returns to mLogInFailReturnState.
        /// </summary>
        private void OnLogInProcessComplete(LogInCompleteData result)
        {
            mPendingLoginEmployee = null;
            Log.Write($"Log in process result: {result?.Result}");
            if (DeviceHandleLogInCompleteResult(result))
            {
                if (RequestStateChange(StateManagerStates.LoggedIn))
                {
                    // Example: a HardwareErrorAtLogin result without bypass sets the flag, while
                    // Ok without bypass clears it.
                    mLoggedInWithHardwareError = result.HardwareBypassed || result.Result == ConditionCodes.HardwareErrorAtLogin;
                    // The session, employee and permissions are in place before the derived hook
                    // runs.
                    StartSession(result);
                    OnDeviceLogInCompleted(result);
                }
                else
                {
                    Log.Write(Log.Type.ERROR, $"Requested state change to LoggedIn failed, current state is {CurrentState}");
                }
            }
            else
            {
                if (result.Result == ConditionCodes.HardErrorRecoveryRequired)
                {
                    RequestHardErrorRecovery(ConditionLocations.Device_StateManager_OnLogInComplete_1, mDeviceInfoBase);
                }
                else
                {
                    // Requesting Idle also resets this field inside RequestStateChange; other
                    // return states are reset here.
                    if (RequestStateChange(mLogInFailReturnState))
                    {
                        mLogInFailReturnState = StateManagerStates.Idle;
                    }
                    else
                    {
                        Log.Write(Log.Type.ERROR, $"Requested state change to {mLogInFailReturnState} failed, current state is {CurrentState}");
                    }
                }
            }
        }

        /// <summary>
        /// Device-overridable method for handling a completed log in result
        /// </summary>
        /// <param name="result">result from log in process</param>
        /// <returns>true if log in was completed, false if not</returns>
        protected virtual bool DeviceHandleLogInCompleteResult(LogInCompleteData result)
        {
            // HardwareErrorAtLogin counts as success because it is the code that
            // HandleInitializeError's log-in prompt returns when the user chooses to continue
            // despite the error.
            if (result.Result == ConditionCodes.Ok || result.Result == ConditionCodes.HardwareErrorAtLogin)
            {
                return true;
            }
            return false;
        }

        protected virtual void OnDeviceLogInCompleted(LogInCompleteData loginResult)
        {
        }

        /// <summary>
        /// Allows device specific implementation of a queued up log-in.  Examples of when this would
        /// be needed are immediately beginning a log-in at startup and starting a log-in immediately
        /// after transitioning to idle from shutting down
        /// </summary>
        /// <param name="loginCompleteCallback">method to call after log in is complete</param>
        /// <returns>true if the device can handle immediately starting a log-in, false if not</returns>
        protected virtual bool DeviceSpecificIdleLogin(Action<LogInCompleteData> loginCompleteCallback)
        {
            return false;
        }

        #endregion // login

        #region log-out

        /// <summary>
        /// When true, a scan while logged in swaps users through a log-out followed by a log-in
        /// instead of being ignored.
        /// </summary>
        protected virtual bool SupportsLoggedInUserImmediateChange => false;

        /// <summary>
        /// The callback reports the result, the state to request afterwards, and the time stamp
        /// used to end the session.
        /// </summary>
        protected abstract void StartLogOutProcess(Action<ConditionCodes, StateManagerStates, DateTime> callback);

        /// <summary>
        /// A log-out counts as complete on Ok, or on any result when the user logged in with a
        /// hardware error. Example: DefaultError after a normal log-in returns to LoggedIn and
        /// tells a waiting diagnostics caller HardErrorRecoveryRequired, while the same result
        /// after a hardware-error log-in still ends the session.
        /// </summary>
        private void OnLogOutProcessComplete(ConditionCodes result, StateManagerStates requestedNewState, DateTime timeStamp)
        {
            Log.Write($"Log out process result: {result}, requested new state is {requestedNewState}");
            bool logOutWasCompleted = result == ConditionCodes.Ok || mLoggedInWithHardwareError;
            if (logOutWasCompleted)
            {
                mLoggedInWithHardwareError = false;
                // deviceWasLocked is true only for Ok, so a forced completion does not record the
                // device as locked.
                CompleteSession(timeStamp, result == ConditionCodes.Ok);
                // Requested after the session has ended, so any handling triggered by requesting
                // Idle sees a logged-out device.
                RequestStateChange(requestedNewState);
            }
            else
            {
                if(result == ConditionCodes.HardErrorRecoveryRequired)
                {
                    RequestHardErrorRecovery(ConditionLocations.Device_StateManager_OnLogOutComplete_1, mDeviceInfoBase);
                }
                else
                {
                    // The LoggedIn case accepts LoggingOut as a source for exactly this return.
                    RequestStateChange(StateManagerStates.LoggedIn);
                    if(mStartDiagnosticsCallback != null)
                    {
                        mStartDiagnosticsCallback?.Invoke(ConditionCodes.HardErrorRecoveryRequired);
                        mStartDiagnosticsCallback = null;
                    }
                }
            }
        }

        #endregion // log-out

        #region LoggedIn state

        /// <summary>
        /// When true, entering LoggingIn and requesting Idle publish log-in scan route requests
        /// with the reason "logged in".
        /// </summary>
        protected virtual bool SuppressLogInEventsWhileLoggedIn => false;

        #endregion // LoggedIn state

        #region Device unsecured state

        /// <summary>
        /// The default refuses, so the DeviceReserved case enters that state only when an override
        /// returns true.
        /// </summary>
        protected virtual bool EnterDeviceReservedMode(StateManagerStates currentState)
        {
            return false;
        }

        #endregion // Device unsecured state

        #region status

        /// <summary>
        /// Single-line summary of the state, the pending-shutdown flag and log-out support.
        /// </summary>
        public virtual string CurrentStatus => $"{nameof(CurrentState)}: {CurrentState}, {nameof(mShutdownRequested)}: {mShutdownRequested}, {nameof(SupportsLogout)}: {SupportsLogout}";

        private bool mSupportsLogout = false;
        /// <summary>
        /// The setter also raises a change for LogOutMessage so bound views re-read it when log-out
        /// support changes.
        /// </summary>
        public bool SupportsLogout 
        { 
            get => mSupportsLogout; 
            protected set 
            { 
                mSupportsLogout = value; 
                OnPropertyChanged(nameof(SupportsLogout));
                OnPropertyChanged(nameof(LogOutMessage));
            } 
        }
        public abstract string LogOutMessage { get; }

        /// <summary>
        /// Goes through RequestStateChange, so it starts a log-out only from LoggedIn; the shutdown
        /// and inactivity paths call it as well.
        /// </summary>
        protected virtual void LogOutCommandExecute()
        {
            RequestStateChange(StateManagerStates.LoggingOut);
        }

        public virtual bool AreThereUnsavedChanges()
        {
            return false;
        }
        #endregion // status

        #region Login permission checker

        /// <summary>
        /// Called from the constructor, and only when the database is available.
        /// </summary>
        protected virtual AbstractLogInPermissionChecker CreateLogInPermissionChecker(IDeviceInfoBase info)
        {
            return new LogInPermissionCheckerDb(info);
        }

        #endregion // Login permission checker

        #region hardware

        protected abstract IMainHwInterface CreateHwInterface(IDeviceInfoBase deviceInfo, bool isTestMode);

        public IMainHwInterface HardwareInterface { get; private set; }

        /// <summary>
        /// False while no hardware interface exists.
        /// </summary>
        public bool IsSimulatedHardware => HardwareInterface?.IsSimulator ?? false;

        /// <summary>
        /// With the default false, EnterDeviceUnsecuredMode refuses and an unlock event leaves the
        /// state unchanged.
        /// </summary>
        protected virtual bool ProcessSpontaneousLockEvents => false;

        public virtual bool SupportsInventory => false;

        protected abstract void MenuCommandExecute(object callback);

        private void InitHardware()
        {
            // Used at construction and by Reinitialize; the result arrives in
            // OnInitHardwareResult.
            HardwareInterface.Initialize(OnInitHardwareResult);
        }

        /// <summary>
        /// Finishes start-up. The derived class chooses the next state (Idle if it throws), lock
        /// events are subscribed and log-out support is read from the initialized hardware, and
        /// failures are shown and recorded. Only then is the first state requested and the init
        /// callback invoked.
        /// </summary>
        private void OnInitHardwareResult(ConditionInfo result)
        {
            StateManagerStates nextState = StateManagerStates.Idle;
            try
            {
                nextState = OnInitHardwareResultSpecific(result);
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
            // Subscribed here rather than in the constructor so lock events are handled only after
            // initialization; Reinitialize unsubscribes first so re-initializing does not
            // subscribe twice.
            mDeviceInfoBase.EventManager.GetEvent<SpontaneousLockStateChangeEvent>().Subscribe(OnSpontaneousLockStateChangeEvent, ThreadOption.UIThread, true);

            SupportsLogout = HardwareInterface.SupportsLogout;
            bool initSucceeded = result.Condition == ConditionCodes.Ok;
            if (!initSucceeded)
            {
                Log.Write("Initialize failure: " + result.DevInfo());
                // isLogInAttempt is false here, so the plain error overlay is shown and no
                // callback is needed.
                HandleInitializeError(result, HardwareInterface.AdditionalConditions, false, null);
            }
            try
            {
                // Status writes are best effort: exceptions are logged so start-up still reaches
                // the state request below.
                if (mDbAvailable && mDeviceInfoBase.DeviceParameters.SerialNumber != null)
                {
                    // Sets the remote-service-requested status when initialization failed and
                    // clears it when it succeeded, passing the result's short display text.
                    DeviceStatusHelper.UpdateDeviceStatusState(!initSucceeded, ToolStatuses.RemoteServiceRequested, mDeviceInfoBase, mDeviceInfoBase.Device.ToolId.Value, false, result.ShortDisplay);
                    if (initSucceeded)
                    {
                        Database.Update.DeviceDb.UpdateEquipmentInformation(mDeviceInfoBase.DbConnectionString, mDeviceInfoBase.Device, null, null, () => HardwareInterface.HwInfo);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
            PlatformSpecificInitChecks();
            // Discards a log-in requested during initialization so OnLogInRequested accepts the
            // next scan.
            mPendingLoginEmployee = null;
            // Requesting Idle from Initializing also runs a shutdown, diagnostics request or
            // device-specific log-in that arrived during initialization.
            RequestStateChange(nextState);
            mInitCompleteCallback?.Invoke();
        }

        /// <summary>
        /// Restarts the hardware. It detaches lock events, forces Initializing without the lock or
        /// any transition check, releases derived resources, and runs initialization again, which
        /// ends in OnInitHardwareResult as at start-up.
        /// </summary>
        public void Reinitialize()
        {
            mDeviceInfoBase.EventManager.GetEvent<SpontaneousLockStateChangeEvent>().Unsubscribe(OnSpontaneousLockStateChangeEvent);
            CurrentState = StateManagerStates.Initializing;
            DeviceSpecificDispose();
            InitHardware();
        }

        protected abstract void PlatformSpecificInitChecks();

        protected abstract StateManagerStates OnInitHardwareResultSpecific(ConditionInfo result);

        /// <summary>
        /// For a log-in attempt the user is asked whether to continue: yes maps to
        /// HardwareErrorAtLogin, which DeviceHandleLogInCompleteResult accepts, and no maps to
        /// DefaultError. resultCallback is used only in that branch and must be non-null there.
        /// </summary>
        public virtual void HandleInitializeError(ConditionInfo result, List<ConditionInfo> additionalConditions, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
        {
            if (isLogInAttempt)
            {
                var popup = new DialogOverlayVM($"{GUIStrings.HardwareErrorAtLoginAttempt}\n{GUIStrings.LogInWithErrorPrompt}\n\n({result.DevInfo()})", 
                    mDeviceInfoBase, 
                    x =>
                        resultCallback(x ? ConditionCodes.HardwareErrorAtLogin : ConditionCodes.DefaultError), 
                    15, 
                    false);
                popup.Launch();
            }
            else
            {
                var popup = new ErrorMessageOverlayVM(result, mDeviceInfoBase, null);
                popup.Launch();
            }
        }  

        #endregion // hardware

        #region shutdown

        /// <summary>
        /// Set when a shutdown is requested in a state that cannot shut down yet; cleared by
        /// InitiateShutdown or by a successful CancelShutdown.
        /// </summary>
        private bool mShutdownRequested = false;
        /// <summary>
        /// Receives true when the hardware shutdown returns Ok; OnShutdownComplete invokes it and
        /// clears it.
        /// </summary>
        protected System.Action<bool> mShutdownCallback = null;
        protected bool mRemovePowerAtShutdown = false;
        protected bool mImmediateLogoutForShutdown = false;
        protected bool mEmergencyShutdown = false;
        protected bool mDoNotWaitForLogoutDuringShutdown = false;

        /// <summary>
        /// The options are stored before the request because the ShuttingDown case reads the
        /// emergency and immediate-log-out flags, and InitiateShutdown, possibly run later when
        /// Idle is requested, reads the power and emergency flags.
        /// </summary>
        public void Shutdown(bool removePower, bool immediateLogout, bool emergencyShutdown, bool doNotWaitForLogoutDuringShutdown, Action<bool> callback)
        {
            Log.Write($"Shutdown requested, removePower: {removePower} immediateLogout: {immediateLogout} emergencyShutdown: {emergencyShutdown}");
            mShutdownCallback = callback;
            mRemovePowerAtShutdown = removePower;
            mEmergencyShutdown = emergencyShutdown;
            mImmediateLogoutForShutdown = immediateLogout;
            mDoNotWaitForLogoutDuringShutdown = doNotWaitForLogoutDuringShutdown;
            RequestStateChange(StateManagerStates.ShuttingDown);
        }

        /// <summary>
        /// Only a deferred request can be cancelled; once ShuttingDown has been entered this
        /// returns false. The derived CancelShutdownRequest decides, and the default refuses.
        /// </summary>
        public bool CancelShutdown()
        {
            bool canceled = false;
            lock(mStateChangeLock)
            {
                if(CurrentState != StateManagerStates.ShuttingDown)
                {
                    canceled = CancelShutdownRequest(CurrentState);
                    if(canceled)
                    {
                        mShutdownRequested = false;
                        mShutdownCallback = null;
                        mRemovePowerAtShutdown = false;
                    }
                }
            }
            return canceled;
        }
        protected virtual bool CancelShutdownRequest(StateManagerStates currentState)
        {
            return false;
        }

        private void InitiateShutdown()
        {
            // Reached from RequestStateChange with the lock held and the state already
            // ShuttingDown. It clears the deferred flag, runs the device extras, then hands off to
            // the hardware, whose completion maps Ok to true for the caller's callback.
            Log.Write("Ready for shutdown");
            mShutdownRequested = false;
            if (HardwareInterface != null)
            {
                DeviceSpecificShutdownExtraFunctions();
                HardwareInterface.Shutdown(mRemovePowerAtShutdown, mEmergencyShutdown, cc => OnShutdownComplete(cc == ConditionCodes.Ok));
            }
            else
            {
                Log.Write(Log.Type.CRITICAL_FAULT_RECOVERY, "No hardware interface available to shutdown, returning");
                OnShutdownComplete(false);
            }
        }

        /// <summary>
        /// Called from both Dispose and Reinitialize, so it can run more than once in the object's
        /// lifetime.
        /// </summary>
        protected abstract void DeviceSpecificDispose();

        protected virtual void DeviceSpecificShutdownExtraFunctions()
        {

        }

        #endregion // shutdown

        #region battery status handling
        public BatteryStatusMonitor BatteryMonitor { get; }

        protected virtual void OnBatteryStatusUpdated(BatteryControlStatus newStatus)
        {
            // Exceptions are logged and not passed back to the event publisher.
            try
            {
                BatteryMonitor?.BatteryStatusUpdated(newStatus);
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
        }

        #endregion // battery status handling

        #region software update model messaging

        /// <summary>
        /// Always records the newest version, then prompts only when no prompt or delay is active,
        /// a version is known, and SafeToStartUpdateRestart allows it. Otherwise the version waits
        /// until Idle is requested or the delay timer calls this again.
        /// </summary>
        protected void OnSoftwareUpdatePending(string newSoftwareVersion)
        {
            mSoftwareUpdatePending = newSoftwareVersion;
            lock (mSoftwareUpdateLockObject)
            {
                if (!mSoftwareUpdateDelayed)
                {
                    if (!String.IsNullOrEmpty(mSoftwareUpdatePending))
                    {
                        Log.Write("Software update pending to version " + newSoftwareVersion);
                        if (SafeToStartUpdateRestart())
                        {
                            // Marks a prompt as active so repeated notifications are ignored; it
                            // stays set after an Update answer and is cleared only by the delay
                            // timer.
                            mSoftwareUpdateDelayed = true;
                            // Publishes the true request for the "software update prompt" reason;
                            // a delay answer publishes the matching false one.
                            mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "software update prompt", nameof(AbstractDeviceStateManagerBase)));
                            mDeviceInfoBase.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoftwareUpdatePending));
                            var popup = new DialogOverlayVM(GUIStrings.SoftwareUpdatePending + "\n(9.18.1.0403 🡆 " + newSoftwareVersion + ")", this.mDeviceInfoBase, OnSoftwareUpdateResponse, GUIStrings.DelayRestart, GUIStrings.Update, 10, false, false);
                            popup.Launch();
                        }
                    }
                }
            }
        }

        protected string mSoftwareUpdatePending;
        protected bool mSoftwareUpdateDelayed = false;
        private readonly object mSoftwareUpdateLockObject = new object();

        protected virtual bool SafeToStartUpdateRestart()
        {
            // By default, prompts only when the session employee is the locked default employee
            // and the state is Idle.
            return mDeviceInfoBase.SessionEmployee.Id == EmployeeDefaults.EmployeeLocked.Id && CurrentState == StateManagerStates.Idle;
        }

        /// <summary>
        /// A delay answer re-enables the scan route and starts a one-shot timer of 300000 that
        /// re-runs the check. An Update answer publishes a shutdown request carrying the pending
        /// version and the update file type.
        /// </summary>
        protected virtual void OnSoftwareUpdateResponse(bool delayRestart)
        {

            Log.Write($"User response for delay restart: {delayRestart}");
            if (delayRestart)
            {
                mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, "software update prompt", nameof(AbstractDeviceStateManagerBase)));
                var sw = new OneShotTimer(OnSoftwareUpdateDelayTimerElapsed, 300000);
                sw.Start();
            }
            else
            {
                mDeviceInfoBase.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo("Device software update", mSoftwareUpdatePending, mDeviceInfoBase.ApplicationType.GetUpdateFileType()));
            }
        }

        private void OnSoftwareUpdateDelayTimerElapsed(AbstractTimer timer)
        {
            // Clears the delay flag before re-checking so OnSoftwareUpdatePending can prompt
            // again.
            Log.Write("Software update delay timer elapsed");
            timer.Dispose();
            mSoftwareUpdateDelayed = false;
            OnSoftwareUpdatePending(mSoftwareUpdatePending);
        }

        #endregion // software update model messaging


        #region auto-logout

        /// <summary>
        /// Created through the overridable factory in the constructor; its three events drive the
        /// handlers below.
        /// </summary>
        protected AutoLogoutMonitor mAutoLogoutMonitor { get; private set; }

        /// <summary>
        /// The sound always plays. An admin-menu-only session has no LoggedIn state to leave, so it
        /// is ended directly; otherwise the log-out command runs only if it can execute.
        /// </summary>
        private void OnInactivityTimeout()
        {
            mDeviceInfoBase.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.LogIn));
            if (mLoggedinAdminModeOnly)
            {
                SetSpecialAdminMode(null, false);
            }
            else
            {
                if (LogOutCommand.CanExecute(null))
                {
                    LogOutCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Nag sound started on a drawer or door open timeout and stopped when the timeout
        /// condition clears.
        /// </summary>
        protected abstract SoundFiles DeviceOpenNagSound { get; }
        private void OnDeviceOpenTimeout()
        {
            mDeviceInfoBase.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(DeviceOpenNagSound, playOption: SoundInfo.PlayOptions.ForceNag));
        }

        private void OnAutoLogoutTimeoutConditionCleared()
        {
            mDeviceInfoBase.EventManager.GetEvent<SoundStopNagRequestEvent>().Publish(DeviceOpenNagSound);
        }

        #endregion // auto-logout

        #region session handling

        /// <summary>
        /// Loads combined permissions for the employee at the device location, using -1 as the id
        /// when there is no employee. Unless hardware was bypassed, it records the device as
        /// unlocked in memory and in the database before handing the employee, permissions and
        /// log-in data to the device info. Without a database it throws, and OnLogInProcessComplete
        /// calls it after the state has already become LoggedIn.
        /// </summary>
        private void StartSession(LogInCompleteData logInData)
        {
            bool[] employeePermissions;
            if (mDbAvailable)
            {
                using DbConnection dbConnection = DalFactory.GetDbConnection(mDeviceInfoBase.DbConnectionString);
                dbConnection.Open();
                ProfileDb profileDb = new ProfileDb(dbConnection);
                employeePermissions = profileDb.GetEmployeeCombinedPermissions(logInData.Employee?.Id ?? -1, mDeviceInfoBase.DeviceLocation.Id);

                if (!logInData.HardwareBypassed)
                {
                    mDeviceInfoBase.DeviceParameters.Locked = false;
                    DeviceParametersDb deviceParams = new DeviceParametersDb(dbConnection);
                    deviceParams.UpdateSingleParameter(ParameterNamesDevice.Locked, valueBoolean: false);
                }
            }
            else
            {
                throw new NotSupportedException("db not available for session start");
            }

            mDeviceInfoBase.SetLoggedInEmployee(logInData.Employee, employeePermissions);
            mDeviceInfoBase.StartSession(logInData);
        }

        /// <summary>
        /// Plays the log-out sound and marks the device locked only when a database exists and the
        /// log-out result was Ok, then ends the session and clears the employee.
        /// </summary>
        private void CompleteSession(DateTime timeStamp, bool deviceWasLocked)
        {
            mDeviceInfoBase.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.LogOut));
            if (mDbAvailable && deviceWasLocked)
            {
                using DbConnection dbConnection = DalFactory.GetDbConnection(mDeviceInfoBase.DbConnectionString);
                dbConnection.Open();
                mDeviceInfoBase.DeviceParameters.Locked = true;
                DeviceParametersDb deviceParams = new DeviceParametersDb(dbConnection);
                deviceParams.UpdateSingleParameter(ParameterNamesDevice.Locked, valueBoolean: true);
            }

            // Passes false, where EndSessionDuringDiagnostics passes true.
            mDeviceInfoBase.EndSession(timeStamp, false);
            mDeviceInfoBase.SetLoggedOutEmployee();
        }

        #endregion // session handling

        #region Special diagnostics mode handling

        /// <summary>
        /// Caller waiting for diagnostics. Each path that resolves the request invokes it once and
        /// nulls it, so non-null means a request is pending, which the Idle case checks.
        /// </summary>
        private Action<ConditionCodes> mStartDiagnosticsCallback = null;

        public void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback)
        {
            // Stored before the request so RequestStateChange can answer it, possibly
            // synchronously.
            mStartDiagnosticsCallback = callback;
            RequestStateChange(StateManagerStates.Diagnostics);
        }

        /// <summary>
        /// Drops a still-pending request under the lock, then returns toward Idle only if
        /// diagnostics had actually been entered.
        /// </summary>
        public void EndSpecialDiagnosticsMode()
        {
            lock(mStateChangeLock)
            {
                mStartDiagnosticsCallback = null;
            }
            if (CurrentState == StateManagerStates.Diagnostics)
            {
                RequestStateChange(StateManagerStates.Idle);
            }
        }

        public void StartSessionDuringDiagnostics(string logMessage)
        {
            // Starts a session for the current employee, tagged with logMessage; outside
            // Diagnostics it throws DeviceBusy.
            if (CurrentState == StateManagerStates.Diagnostics)
            {
                mDeviceInfoBase.StartSession(new LogInCompleteData() { Employee = mDeviceInfoBase.CurrentEmployee, Result = ConditionCodes.Ok, SpecialLogData = logMessage });
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceBusy, ConditionLocations.Device_StateManager_StartSessionDuringDiag_1, "not in diagnostics mode"));
            }
        }

        public virtual void EndSessionDuringDiagnostics(DateTime timeStamp)
        {
            if (CurrentState == StateManagerStates.Diagnostics)
            {
                mDeviceInfoBase.EndSession(timeStamp, true);
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceBusy, ConditionLocations.Device_StateManager_EndSessionDuringDiag_1, "not in diagnostics mode"));
            }
        }

        protected virtual bool SupportsDiagnosticsImmediateStart(StateManagerStates currentState)
        {
            // By default, diagnostics start at once from Idle or DeviceUnsecured.
            return CurrentState == StateManagerStates.Idle || CurrentState == StateManagerStates.DeviceUnsecured;
        }

        protected virtual bool SupportsDiagnosticsDelayedStart(StateManagerStates currentState, out bool triggerLogout)
        {
            // By default, a delayed start is allowed only from LoggedIn and asks for a log-out
            // first.
            triggerLogout = true;
            return currentState == StateManagerStates.LoggedIn;
        }
        #endregion // Special diagnostics mode handling

        #region special admin mode handling

        /// <summary>
        /// True for admin-menu-only sessions and for log-ins that accepted a hardware error.
        /// </summary>
        public bool IsNonStandardLogIn => mLoggedinAdminModeOnly || mLoggedInWithHardwareError;

        private bool mLoggedinAdminModeOnly = false;

        /// <summary>
        /// Enabling logs an employee in for menu-only access without entering LoggedIn; this is
        /// allowed only from Idle with nobody logged in, and otherwise throws DeviceBusy. If
        /// someone is already logged in, only the auto-logout minimum changes: -1 with the
        /// override, 30 otherwise. Disabling sets the minimum to 0 and, for a menu-only session,
        /// logs its end, clears the employee, and closes overlays unless asked to keep them.
        /// </summary>
        public void SetSpecialAdminMode(WcfEmployee employee, bool isEnabled, bool keepOverlaysOpen=false, bool autoLogoutOverride = false)
        {
            if (isEnabled)
            {
                if (!mDeviceInfoBase.IsEmployeeLoggedIn)
                {
                    if (!(mCurrentState == StateManagerStates.Idle))
                    {
                        Log.Write(Log.Type.CRITICAL_FAULT_RECOVERY, $"Rejecting request to enter special admin mode because current state of {mCurrentState} does not support it");
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceBusy, ConditionLocations.Device_StateManager_SetSpecialAdmin_1, $"Current state: {mCurrentState}"));
                    }
                    bool[] employeePermissions;
                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mDeviceInfoBase.DbConnectionString))
                    {
                        dbConnection.Open();
                        ProfileDb profileDb = new ProfileDb(dbConnection);
                        // employee is dereferenced here, so it must be non-null when enabling;
                        // OnInactivityTimeout passes null only when disabling.
                        employeePermissions = profileDb.GetEmployeeCombinedPermissions(employee.Id, mDeviceInfoBase.DeviceLocation.Id);
                    }
                    mLoggedinAdminModeOnly = true;
                    mDeviceInfoBase.SetLoggedInEmployee(employee, employeePermissions);
                    mDeviceInfoBase.SaveEventLogToDatabase(AccessLogBuilder.DeviceMenuOnlyAccessStarted(mDeviceInfoBase.EventInfo));
                }
                if (autoLogoutOverride)
                {
                    mAutoLogoutMonitor.EnforcedMinimumTimeoutSeconds = -1;
                }
                else
                {
                    mAutoLogoutMonitor.EnforcedMinimumTimeoutSeconds = 30;
                }
            }
            else
            {           
                mAutoLogoutMonitor.EnforcedMinimumTimeoutSeconds = 0;
                if (mLoggedinAdminModeOnly)
                {
                    mDeviceInfoBase.SaveEventLogToDatabase(AccessLogBuilder.DeviceMenuOnlyAccessEnded(mDeviceInfoBase.EventInfo));
                    mLoggedinAdminModeOnly = false;
                    mDeviceInfoBase.SetLoggedOutEmployee();
                    if (!keepOverlaysOpen)
                    {
                        mDeviceInfoBase.CloseAllOverlays(OverlayFinishTypes.Restock);
                    }
                }
            }
        }

        #endregion // special admin mode handling

        #region is device service connected handling

        private bool mIsConnectedToService;
        public bool IsConnectedToService
        {
            get 
            { 
                return mIsConnectedToService;
            }
            set 
            { 
                // The change notification is raised only when the value actually changes.
                if (value != mIsConnectedToService)
                {
                    mIsConnectedToService = value;
                    OnPropertyChanged(nameof(IsConnectedToService));
                }
            }
        }

        private void OnToolUpdated(List<int> updatedToolIds)
        {
            // Refreshes only when this device's tool id is among the updated ids.
            if (mDeviceInfoBase.Device?.ToolId != null && updatedToolIds.Contains(mDeviceInfoBase.Device.ToolId.Value))
            {
                RefreshIsConnectedToService();
            }
        }

        private void RefreshIsConnectedToService()
        {
            // The device counts as connected when it has no MissingDevice status; without a
            // database or serial number it counts as disconnected.
            if (mDbAvailable && mDeviceInfoBase.DeviceParameters.SerialNumber != null)
            {
                IsConnectedToService = !DeviceStatusHelper.HasStatus(mDeviceInfoBase, mDeviceInfoBase.Device.ToolId.Value, ToolStatuses.MissingDevice);
            }
            else
            {
                IsConnectedToService = false;
            }
        }
        #endregion // is device service connected handling

        #region Special recover modes

        /// <summary>
        /// Static so it can be called without a manager instance. It shows the restart error
        /// overlay, whose action launches a please-wait overlay that publishes a hard window
        /// reinitialize request.
        /// </summary>
        public static void RequestHardErrorRecovery(ConditionLocations location, IDisplayManagerBase info)
        {
            Log.Write(Log.Type.ERROR, $"Hard error recovery requested for {location}");
            new ErrorMessageOverlayVM(GUIStrings.HardwareErrorRequiresRestart, info, 
                () =>
                {
                    new PleaseWaitVM(() =>
                    {
                        info.EventManager.GetEvent<WindowReinitializeRequestEvent>().Publish(new ReinitCustomInfo { IsHardReinit = true });
                    }, GUIStrings.PleaseWait, info).Launch();
                }, new ConditionInfo(ConditionCodes.HardErrorRecoveryRequired, location).DevInfo()).Launch();
        }

        /// <summary>
        /// Blocks reentry while a lock or unsecured recovery is in progress; it is cleared by
        /// either result callback.
        /// </summary>
        private bool mProcessingSpontaneousLockEvent = false;

        /// <summary>
        /// A lock event logs the completed spontaneous unlock and passes handling to the device. An
        /// unlock event tries to enter DeviceUnsecured, and further events are ignored only if that
        /// entry succeeds.
        /// </summary>
        private void OnSpontaneousLockStateChangeEvent(bool isLocked)
        {
            if(mProcessingSpontaneousLockEvent)
            {
                return;
            }
            if (isLocked)
            {
                mProcessingSpontaneousLockEvent = true;
                mDeviceInfoBase.SaveEventLogToDatabase(AccessLogBuilder.UnlockedCompletedSpontaneous(mDeviceInfoBase.EventInfo));
                HandleSpontaneousLockDeviceSpecific(OnHandleSpontaneousLockResult);
            }
            else
            {
                if (RequestStateChange(StateManagerStates.DeviceUnsecured))
                {
                    mProcessingSpontaneousLockEvent = true;
                }
            }
        }

        private void OnHandleSpontaneousLockResult(ConditionCodes result)
        {
            mProcessingSpontaneousLockEvent = false;
            Log.Write($"Locked recovery result: {result}");
        }

        protected virtual void HandleSpontaneousLockDeviceSpecific(Action<ConditionCodes> callback)
        {

        }

        /// <summary>
        /// Refuses unless lock events are processed and the state is Initializing or Idle. On entry
        /// it publishes the "unsecured state block" request, records the unsecured state, and asks
        /// the hardware to secure itself with OnUnlockedRecoveryResult as the callback. It runs
        /// inside RequestStateChange's lock, before the state is assigned.
        /// </summary>
        protected bool EnterDeviceUnsecuredMode(StateManagerStates currentState)
        {
            if(!ProcessSpontaneousLockEvents)
            {
                return false;
            }
            if (currentState == StateManagerStates.Initializing || currentState == StateManagerStates.Idle)
            {
                Log.Write($"Entering Device Unsecured mode from previous state {currentState}");
                mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "unsecured state block", nameof(AbstractDeviceStateManagerBase)));
                DeviceUnsecuredStateUpdated(true);
                HardwareInterface.SecureHardware(OnUnlockedRecoveryResult);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The start is logged only when becoming unsecured. Locked is then written as the inverse
        /// of isUnsecured in memory and in the database, and the MissingHomeLock status is set or
        /// cleared to match.
        /// </summary>
        protected virtual void DeviceUnsecuredStateUpdated(bool isUnsecured)
        {
            if (isUnsecured)
            {
                mDeviceInfoBase.SaveEventLogToDatabase(AccessLogBuilder.UnlockedStartedSpontaneous(mDeviceInfoBase.EventInfo));
            }
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mDeviceInfoBase.DbConnectionString))
            {
                dbConnection.Open();
                mDeviceInfoBase.DeviceParameters.Locked = !isUnsecured;
                DeviceParametersDb deviceParams = new DeviceParametersDb(dbConnection);
                deviceParams.UpdateSingleParameter(ParameterNamesDevice.Locked, valueBoolean: !isUnsecured);
            }
            DeviceStatusHelper.UpdateDeviceStatusState(isUnsecured, ToolStatuses.MissingHomeLock, mDeviceInfoBase, mDeviceInfoBase.Device.ToolId.Value, true);
        }

        /// <summary>
        /// Success reverses the steps of EnterDeviceUnsecuredMode and requests Idle. Failure starts
        /// the hard error restart path and leaves the state at DeviceUnsecured.
        /// </summary>
        private void OnUnlockedRecoveryResult(ConditionCodes result)
        {
            mProcessingSpontaneousLockEvent = false;
            if (result == ConditionCodes.Ok)
            {
                mDeviceInfoBase.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, "unsecured state block", nameof(AbstractDeviceStateManagerBase)));
                DeviceUnsecuredStateUpdated(false);
                RequestStateChange(StateManagerStates.Idle);
            }
            else
            {
                Log.Write(Log.Type.ERROR, $"Failed to recover from unexpected unlocked state, result {result}. Requesting hard error recovery.");
                RequestHardErrorRecovery(ConditionLocations.Device_StateManager_OnUnlockedRecoveryResult_1, mDeviceInfoBase);
            }
        }
        #endregion // Special recover modes

        /// <summary>
        /// Invokes the shutdown callback, then clears it so a repeated completion does nothing.
        /// </summary>
        private void OnShutdownComplete(bool success)
        {
            mShutdownCallback?.Invoke(success);
            mShutdownCallback = null;
        }
    }
}
