using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Common;
using Common.EventAggregator.Events;
using GuiShared;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Login;
using GuiShared.Events;
using GuiShared.ViewModels;
using KeylessEntry.Hardware.CFA835;
using KeylessEntry.Menus;
using KeylessEntry.Views;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry.Hardware
{
    /// <summary>
    /// This class is an implementation of the GuiShared IMainHwInterface.
    /// </summary>
    internal class KeylessEntryHardware : IMainHwInterface
    {
        private KeylessEntrySimulatorWindow mHwSimulatorWindow = null;
        private KeylessEntryLcdManager mLcdManager = null;
        private Action<ConditionInfo> mInitCallback;
        private DeviceOperatingModes mCurrentOperatingMode = default(DeviceOperatingModes);

        public KeylessEntryHardware(IDeviceInfoBase deviceInfo, bool simulateHardware = false, bool isTestMode = false)
        {
            this.Info = deviceInfo;
            this.IsSimulator = simulateHardware;
            this.IsTestMode = isTestMode;
            // HwInfo is fixed at construction from the simulator flag. It does not change on
            // re-initialization.
            this.HwInfo = this.IsSimulator ? "Keyless Entry Simulator" : "Keyless Entry Lock Board Pi";
            ((CompositePresentationEvent<DeviceOperatingModes>)Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>())
                .Subscribe(OnChangeDeviceOperatingModeEvent, true);
        }

        public IDeviceInfoBase Info { get; }

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.InitializeResult"/>	 
        public ConditionInfo InitializeResult { get; protected set; }
            = new ConditionInfo(ConditionCodes.NOT_INITIALIZED, ConditionLocations.NoLocation, null);

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.AdditionalConditions"/>	 
        public List<ConditionInfo> AdditionalConditions { get; } = new List<ConditionInfo>();

        /// <summary>
        /// Gets a flag indicating that the software is running in simulation mode.
        /// </summary>
        public bool IsSimulator { get; }

        /// <summary>
        /// Gets a value indicating that the software is running in a test mode.   This is used
        /// by support code to know that it is running in the tester project.
        /// </summary>
        public bool IsTestMode { get; }

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.TroubleshootingMenuProvider"/>	 
        public Action TroubleshootingMenuProvider => () =>
            new KeylessEntryTroubleshootingMenuVM(this.Info, this).Launch();

        //======================================================================
        ///<inheritdoc cref="IMainHwInterface.SupportsLogin"/>
        public bool SupportsLogin { get; private set; } = false;

        //======================================================================
        ///<inheritdoc cref="IMainHwInterface.SupportsLogout"/>
        public bool SupportsLogout => true;

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.SystemChangesMenuProvider"/>
        public Action SystemChangesMenuProvider => () =>
            new KeylessEntrySystemChangesMenuVM(this.Info, this).Launch();

        //======================================================================
        ///<inheritdoc cref="IMainHwInterface.HwInfo"/>
        public string HwInfo { get; }

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.Initialize(Action{ConditionInfo})"/>
        public void Initialize(Action<ConditionInfo> resultCallback)
        {
            mInitCallback = resultCallback;
            this.InitializeResult = new ConditionInfo(ConditionCodes.NOT_INITIALIZED, ConditionLocations.NoLocation);

            // A second Initialize first tears down the existing layer. The new layer is then built
            // only from the dispose callback, so the two layers never run at the same time. The
            // teardown uses no power removal and no emergency shutdown.
            if (this.HardwareLayer != null)
            {
                Log.Write("Disposing HardwareLayer to re-initialize");
                this.DisposeHardwareLayer(false, false, this.OnHardwareLayerDisposedPriorToInit);
            }
            else
            {
                this.InitializeHardwareLayer();
            }
        }

        #region  Hardware Layer

        //======================================================================
        /// <summary>
        /// Gets an interface to an object that defines the Hardware Abstraction Layer for this controller.
        /// </summary>
        public IKeylessEntryHAL HardwareLayer { get; private set; }

        private void InitializeHardwareLayer()
        {
            ExceptionHelper.ExceptionHandlerErrorCallback(ConditionLocations.InitializationInterface1, this.OnInitializeComplete, () =>
            {
                // Create the LCD and 4 keypad.
                mLcdManager = new KeylessEntryLcdManager(this.Info);
                CFA835.Initializer lcdInitializer = mLcdManager.GetInitializer();
                lcdInitializer.Start((ConditionInfo r) => this.OnLcdManagerInit(r, lcdInitializer));
            });
        }

        private void OnLcdManagerInit(ConditionInfo result, CFA835.Initializer lcdInitializer)
        {
            ExceptionHelper.ExceptionHandlerErrorCallback(ConditionLocations.InitializationInterface2, this.OnInitializeComplete, () =>
            {
                // The LCD hardware is assigned only on success. On failure, startup still goes on
                // to create the lock board layer, so an LCD fault does not stop the HAL from
                // initializing.
                if (result.Condition == ConditionCodes.SUCCESS)
                {
                    mLcdManager.AssignLcdHardware(lcdInitializer?.InitializedHardware);
                }

                //
                // Create the Hardware Abstraction Layer, or HAL.
                // This is the actual hardware, or a hardware simulator.
                // 
                if (this.IsSimulator)
                {
                    this.HardwareLayer = new KeylessEntryHALMock(this.Info, !IsTestMode);
                    if (!this.IsTestMode)
                    {
                        // The simulator window is opened only outside test mode, where a person
                        // drives the simulator. The mock receives the same flag through its second
                        // argument.
                        this.Info.ErrorHandlerFactory.Invoke(() =>
                        {
                            mHwSimulatorWindow = new KeylessEntrySimulatorWindow((KeylessEntryHALMock)this.HardwareLayer, this.Info);
                            mHwSimulatorWindow.Show();
                        }, ConditionLocations.Unknown1404, HandlerType.InitCheck);
                    }
                }
                else
                {
                    this.HardwareLayer = new KeylessEntryHAL();
                }

                IHardwareInitializer halInitializer =
                    this.HardwareLayer.GetInitializer(this.Info.DeviceParameters);

                // In test mode the HAL result goes straight to OnInitializeComplete with no
                // overlay. Outside test mode the overlay view model receives the same completion
                // callback.
                if (this.IsTestMode)
                {
                    // When we are in internal test mode, we don't want to bring up any overlay windows
                    // because the test is driving the software.
                    halInitializer.Start((ConditionInfo r) => { OnInitializeComplete(r); });
                }
                else
                {
                    // During a typical launch, we either pop up an overlay window if we can connect
                    // to the hardware, or use a standard error window if the hardware isn't available.
                    new HardwareInitializerOverlayVM(halInitializer, OnInitializeComplete,
                        GUIStrings.Initializing, this.Info.Device.SerialNumber, this.Info).Launch();
                }
            });
        }

        /*====================================================================*/
        /// <summary>
        /// Stores the initialization result, hooks the hardware events and reports the result.
        /// </summary>
        /// <param name="result"> The result of the initialization. </param>
        private void OnInitializeComplete(ConditionInfo result)
        {
            // This callback is used both for success and for exceptions in either initialization
            // stage. It therefore runs even when the HAL was never created or its start failed.
            this.InitializeResult = result;

            // Hooks are added here on every initialization and removed in DisposeHardwareLayer.
            // That pairing keeps a re-initialize from leaving the same handler subscribed twice.
            if (this.HardwareLayer?.BatteryStatusInterface != null)
            {
                this.HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated += this.OnHardwareBatteryStatusUpdated;
            }

            if (this.HardwareLayer?.LockStatusProvider != null)
            {
                this.HardwareLayer.LockStatusProvider.UnexpectedIsLockedStatusChange += this.OnUnexpectedLockStatusEvent;
            }

            mInitCallback?.Invoke(result);
        }

        /*====================================================================*/
        /// <summary>
        /// Starts a new initialization once the previous hardware layer has been disposed.
        /// </summary>
        /// <param name="result"> The result of the shutdown. </param>
        private void OnHardwareLayerDisposedPriorToInit(ConditionCodes result)
        {
            this.InitializeHardwareLayer();
        }

        /*====================================================================*/
        /// <summary>
        /// Disposes of the current hardware layer, including shutdown with or without power down.
        /// </summary>
        /// <param name="removePower"> A flag indicating that it is to be shutdown including a power down or not. </param>
        /// <param name="emergencyShutdown"> A flag indicating that this is to be an emergency shutdown. </param>
        /// <param name="callback"> Action delegate to do after shutdown. </param>
        private void DisposeHardwareLayer(bool removePower, bool emergencyShutdown, Action<ConditionCodes> callback)
        {
            {
                // Handlers are detached before the layer is shut down. This stops a late battery
                // or lock event from being republished during or after teardown.
                var batLayer = this.HardwareLayer.BatteryStatusInterface;
                if (batLayer != null)
                {
                    batLayer.BatteryStatusUpdated -= this.OnHardwareBatteryStatusUpdated;
                }
            }

            if (this.HardwareLayer.LockStatusProvider != null)
            {
                this.HardwareLayer.LockStatusProvider.UnexpectedIsLockedStatusChange -= this.OnUnexpectedLockStatusEvent;
            }

            if (mLcdManager != null)
            {
                mLcdManager.Dispose();
                mLcdManager = null;
            }

            // The window is closed through the error-handler factory, the same way it was created.
            // The field is cleared only inside that delegate.
            if (mHwSimulatorWindow != null)
            {
                this.Info.ErrorHandlerFactory.Invoke(() =>
                {
                    mHwSimulatorWindow.Dispose();
                    mHwSimulatorWindow.Close();
                    mHwSimulatorWindow = null;
                }, ConditionLocations.Unknown1405, HandlerType.InitCheck);
            }

            // A power-removal shutdown waits for the configured battery-control delay. It uses 0
            // seconds when the parameters or that setting are missing, and every non-power
            // shutdown also uses 0. The emergency flag is not passed on to the layer.
            this.HardwareLayer.Shutdown(removePower ? this.Info.DeviceParameters?.ServiceParameters?.DeviceBatteryControlShutdownDelaySeconds ?? 0 : 0, callback);
        }

        /*====================================================================*/
        /// <summary>
        /// Republishes a battery status update event to the UI.
        /// </summary>
        /// <param name="status"></param>
        private void OnHardwareBatteryStatusUpdated(BatteryControlStatus status)
        {
            ((CompositePresentationEvent<BatteryControlStatus>)this.Info.EventManager.GetEvent<BatteryStatusUpdatedEvent>()).Publish(status);
        }

        #endregion

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.LogIn(Action{ConditionCodes})"/> 	 
        public void LogIn(Action<ConditionCodes> resultCallback)
        {
            // Login reaches the lock only after a successful initialization. Otherwise the stored
            // result and the additional conditions are passed to the shared initialization error
            // handling.
            if (this.InitializeResult.Condition == ConditionCodes.SUCCESS)
            {
                new KeylessEntryDeviceStateChanger(isLocking: false, this.Info, resultCallback)
                    .ChangeState(this);
            }
            else
            {
                this.Info.HardwareLayerBase.HandleInitializeError(this.InitializeResult,
                    this.AdditionalConditions, true, resultCallback);
            }
        }

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.LogOut(bool, bool, object, Action{ConditionCodes, object}, bool)"/> 	 
        public void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState,
            object hardwareMonitor, Action<ConditionCodes, object> resultCallback,
            bool suppressAlertWarning = false)
        {
            // A session that logged in with an error state skips the lock state change and reports
            // SUCCESS at once. In that case resultCallback may be null.
            if (wasLoggedInWithErrorState)
            {
                resultCallback?.Invoke(ConditionCodes.SUCCESS, null);
            }
            else
            {
                // The lambda calls resultCallback without a null check. On this path the caller
                // must supply a callback.
                new KeylessEntryDeviceStateChanger(isLocking: true, this.Info,
                    c => resultCallback(c, null)).ChangeState(this);
            }
        }
        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.SecureHardware(Action{ConditionCodes})"/> 	 
        public void SecureHardware(Action<ConditionCodes> resultCallback)
        {
            new KeylessEntryUnlockedRecoveryHelper(this.Info, resultCallback).ChangeState(this);
        }

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.SetBatteryEjectMode(bool, bool, Action{ConditionCodes})"/>
        public void SetBatteryEjectMode(bool isEjectMode, bool isUserRequest, Action<ConditionCodes> resultCallback)
        {
            // A missing HAL or a missing battery interface is reported as BATTERY_STATUS_ERROR
            // rather than throwing an exception.
            var batInterface = this.HardwareLayer?.BatteryStatusInterface;
            if (batInterface == null)
            {
                resultCallback?.Invoke(ConditionCodes.BATTERY_STATUS_ERROR);
            }
            else
            {
                batInterface.SetBatteryEjectMode(isEjectMode, isUserRequest, resultCallback);
            }
        }

        //======================================================================
        /// <inheritdoc cref="IMainHwInterface.Shutdown(bool, bool, Action{ConditionCodes})"/> 	 
        public void Shutdown(bool removePower, bool emergencyShutdown, Action<ConditionCodes> callback)
        {
            //
            // No longer listen for simulated operating mode change, the code is shutting down.
            //
            ((CompositePresentationEvent<DeviceOperatingModes>)Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>())
                .Unsubscribe(OnChangeDeviceOperatingModeEvent);

            //
            // Dispose of the hardware.
            //
            DisposeHardwareLayer(removePower, emergencyShutdown, callback);
        }

        //======================================================================
        /// <inheritdoc />
        public void EnterLowPowerMode()
        {
            //
            // Change LCD Backlight.
            //
            mLcdManager.SetLowPowerMode(isLowPowerMode: true);
        }

        //======================================================================
        /// <summary>
        /// Process a spontaneous lock state change event, which may lead to an overlay window.
        /// </summary>
        /// <param name="isLocked"> A value indicating if the state is lock or not. </param>
        private void OnUnexpectedLockStatusEvent(bool isLocked)
        {
            // Whether a lock change is reported depends on the mode stored by the operating-mode
            // handler. The field starts at the enum default, so events are judged against that
            // value until the first mode-change event arrives.
            if (mCurrentOperatingMode.ProcessSpontaneousLockEvents())
            {
                Log.Write($"Got spontaneous lock status event.  isLocked = {isLocked}.");
                ((CompositePresentationEvent<bool>)Info.EventManager.GetEvent<SpontaneousLockStateChangeEvent>()).Publish(isLocked);
            }
            else
            {
                Log.Write($"Got spontaneous lock status event during {mCurrentOperatingMode}.  isLocked = {isLocked}.");
            }
        }

        /// <summary>
        /// Registered to the event aggregator event to publish a change in operating mode
        /// </summary>
        private void OnChangeDeviceOperatingModeEvent(DeviceOperatingModes newMode)
        {
            Log.Write($"Changing DeviceOperatingModes to {newMode}");

            // Repeating the current mode is logged and changes nothing. This keeps a duplicate
            // event from publishing a second block or release request.
            if (mCurrentOperatingMode != newMode)
            {
                // Releasing the login block only happens when moving from a blocking mode to a
                // non-blocking one. Adding the block only happens on the opposite move. Moving
                // between two blocking modes, or between two non-blocking modes, publishes
                // nothing, so a release request is never followed by a second one. Each request
                // names this class and the "special mode block" reason.
                if (mCurrentOperatingMode.BlockLoginRequests() && !newMode.BlockLoginRequests())
                {
                    ((CompositePresentationEvent<LogInScanRouteRequest>)Info.EventManager.GetEvent<LogInScanRouteRequestEvent>())
                        .Publish(new LogInScanRouteRequest(isSubscribing: false, "special mode block", nameof(KeylessEntryHardware), null));
                }
                else if (!mCurrentOperatingMode.BlockLoginRequests() && newMode.BlockLoginRequests())
                {
                    ((CompositePresentationEvent<LogInScanRouteRequest>)Info.EventManager.GetEvent<LogInScanRouteRequestEvent>())
                        .Publish(new LogInScanRouteRequest(isSubscribing: true, "special mode block", nameof(KeylessEntryHardware), null));
                }

                // The new mode is stored only after the block test, because the test compares the
                // old mode with the new one. Storing it first would make the two always equal, and
                // no request would ever be published.
                mCurrentOperatingMode = newMode;
            }
        }
    }
}
