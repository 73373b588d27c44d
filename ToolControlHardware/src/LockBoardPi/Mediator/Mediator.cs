/*
 * Brings up and coordinates a lock board's hardware managers (I/O expanders, status LEDs, PC link,
 * Ethernet switch, power, illumination, locks, cameras) and routes PC commands to handlers.
 * Initialize builds the managers in a fixed order on a background task, then enters boot mode and
 * starts the PC link. Each incoming command gets a fresh handler from GetCommandHandler, which the
 * boot mode can veto. Boot mode switches flip cameras, switch and health reporting together, while
 * system mode changes run a list of asynchronous steps one after another and stop at the first
 * failure. Subclasses supply raw GPIO, I2C, SPI, dispatcher and command-link access.
 */
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.BoardHardware;
using ToolControlHardware.LockBoardPi.PC_Communication;
using ToolControlHardware.LockBoardPi.PowerSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.Mediator
{
    /// <summary>
    /// Abstract base whose derived class supplies the hardware and UI-thread primitives; the
    /// derived class must call Initialize, and nothing here works before that finishes.
    /// </summary>
    public abstract class Mediator : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Tag prefixed to every log line written directly by this class.
        /// </summary>
        private const string LOG_PREFIX = "MED";

        /// <summary>
        /// Unsubscribe actions collected during setup and run first in Dispose, so no event reaches
        /// a manager that is being torn down.
        /// </summary>
        protected readonly List<Action> mEventDisposalList = new List<Action>();

        /// <summary>
        /// Token for the pending delayed check after a PC connect. It is null when none is pending
        /// and is read and written only under mConnectTokenLock.
        /// </summary>
        private CancellationTokenSource mConnectTasksCancelToken = null;
        private readonly object mConnectTokenLock = new object();

        private string mCommunicationsLog;
        private string mPowerSystemManagerDisplay;

        /// <summary>
        /// The manager fields stay null until their Initialize step runs. InitializerWrapper still
        /// stores a manager whose post-create setup threw, so a non-null field does not prove setup
        /// succeeded.
        /// </summary>
        private PowerSystemManager mPowerSystemMonitor;
        private IlluminationSystem.IlluminationManager mIlluminationManager;
        private CameraSystem.CameraManager mCameraManager;
        private LockSystem.LockManager mLockManager;
        private EthernetSwitch.EnetSwitchManager mEnetSwitchManager;
        private StatusLeds.StatusLedManager mStatusLedManager;
        private PC_Communication.PC_CommunicationManager mPcCommunicationManager;
        private IO_Expander.PCAL6416A mIO_3_3_V_Expander;
        private IO_Expander.PCAL6416A mIO_5_V_Expander;

        #region Properties

        /// <summary>
        /// Set by DisplayLogHelper's update callback, which Initialize installs; each set raises
        /// PropertyChanged through the dispatcher.
        /// </summary>
        public string CommunicationsLog
        {
            get { return mCommunicationsLog; }
            set
            {
                mCommunicationsLog = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Receives text from the power system manager's display callback; only this class sets it.
        /// </summary>
        public string PowerSystemManagerDisplay
        {
            get { return mPowerSystemManagerDisplay; }
            private set
            {
                mPowerSystemManagerDisplay = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts in BootMode; only BootModeExecute(mode) changes it, and GetCommandHandler reads
        /// it to gate commands.
        /// </summary>
        public BootStatusResponse.BootModeStatusValues BootMode { get; private set; } = BootStatusResponse.BootModeStatusValues.BootMode;

        #endregion Properties

        #region Abstract

        /// <summary>
        /// Called once per SelfUpdate command. Returning null makes GetCommandHandler answer
        /// HandlerCreateFailed.
        /// </summary>
        protected abstract ICommandHandler CreateSoftwareUpdateHandler();

        protected abstract ushort BootloaderVersionId { get; }

        protected abstract bool BypassEnetSwitch { get; }

        protected abstract bool BypassIllumination { get; }

        protected abstract bool BypassCameras { get; }

        /// <summary>
        /// Chooses how a SetPowerState command cuts power: true drives the PowerKill GPIO low,
        /// false asks the OS to shut down.
        /// </summary>
        protected abstract bool ResponsibleForGpioToKillPower { get; }

        /// <summary>
        /// Used with low priority for property-change events and with high priority for the lock
        /// manager's dispatched actions.
        /// </summary>
        protected abstract void DispatcherInvoke(bool isHighPriority, Action theAction);

        /// <summary>
        /// Used to attach callbacks to the SMB interrupt pin (active low) and the lock sensor pin
        /// (not active low).
        /// </summary>
        protected abstract void CreateInterruptHandler(GPIO_Definition pin, Action<bool> callback, bool isActiveLow);

        protected abstract void GpioControllerInit();

        protected abstract void GpioControllerDispose();

        protected abstract void InitGpioPin(GPIO_Definition pin, bool isOutput, bool initialOutputIsHigh = false);

        protected abstract void ChangeGpio(GPIO_Definition pin, bool newState);

        protected abstract bool ReadGpioPin(GPIO_Definition pin);

        protected abstract EthernetSwitch.ISpiHal GetSpiProvider();

        protected abstract BoardHardware.II2cProvider GetI2cProvider();

        protected abstract ICommandExchanger CommunicationHardwareLayerGetter();

        #endregion Abstract

        #region Handle boot mode

        /// <summary>
        /// Toggles between BootMode and ApplicationMode, then reinitialises the PC link in either
        /// case. Any other BootMode value leaves the mode unchanged but still triggers ReInit.
        /// </summary>
        public void BootModeExecute()
        {
            switch (BootMode)
            {
                case BootStatusResponse.BootModeStatusValues.BootMode:

                    BootModeExecute(BootStatusResponse.BootModeStatusValues.ApplicationMode);
                    break;

                case BootStatusResponse.BootModeStatusValues.ApplicationMode:

                    BootModeExecute(BootStatusResponse.BootModeStatusValues.BootMode);
                    break;
            }

            mPcCommunicationManager.ReInit();
        }

        /// <summary>
        /// Applies a boot mode without touching the PC link. BootMode turns cameras off and puts
        /// them to sleep, sleeps switch 2, stops health updates and blinks red. ApplicationMode
        /// powers cameras, wakes switch 2, starts health updates and blinks green. BootMode is
        /// assigned before the hardware calls, so the log line always reports the requested mode.
        /// </summary>
        public void BootModeExecute(BootStatusResponse.BootModeStatusValues mode)
        {
            DisplayLogHelper.Add(LOG_PREFIX, $"Entering {mode}", "-");

            switch (mode)
            {
                case BootStatusResponse.BootModeStatusValues.BootMode:
                    BootMode = BootStatusResponse.BootModeStatusValues.BootMode;

                    mCameraManager.SetAllCameras(false);
                    mCameraManager.Sleep();
                    // No completion callback is wanted here, unlike when this method runs as a
                    // system-mode step.
                    mEnetSwitchManager.SleepSwitch2(null);
                    mPowerSystemMonitor.HealthSendUpdatesStop();

                    // STATUS LEDS TO MATCH BootMode
                    mStatusLedManager.ChangeColorMode(StatusLeds.StatusLedManager.Colors.Red, StatusLeds.StatusLedManager.Modes.Blink);
                    mStatusLedManager.ChangeColorMode(StatusLeds.StatusLedManager.Colors.Green, StatusLeds.StatusLedManager.Modes.Off);
                    break;

                case BootStatusResponse.BootModeStatusValues.ApplicationMode:
                    BootMode = BootStatusResponse.BootModeStatusValues.ApplicationMode;

                    mCameraManager.SetAllCameras(true);
                    mEnetSwitchManager.WakeSwitch2(null);
                    // Health updates go straight to the PC through the communication manager's
                    // send method, so the PC link must already exist.
                    mPowerSystemMonitor.HealthSendUpdatesStart(mPcCommunicationManager.CommandSend);

                    // STATUS LEDS TO MATCH ApplicationMode
                    mStatusLedManager.ChangeColorMode(StatusLeds.StatusLedManager.Colors.Red, StatusLeds.StatusLedManager.Modes.Off);
                    mStatusLedManager.ChangeColorMode(StatusLeds.StatusLedManager.Colors.Green, StatusLeds.StatusLedManager.Modes.Blink);
                    break;
            }

            DisplayLogHelper.Add(LOG_PREFIX, $"BOOTMODE={BootMode}", "-");
        }

        #endregion Handle boot mode

        #region ErrorState

        /// <summary>
        /// Always logs the error, but sends it to the PC only in ApplicationMode. The payload is
        /// the error code cast to one byte followed by the optional data. For example, code 3 with
        /// data {0x10, 0x20} is sent as {3, 0x10, 0x20}.
        /// </summary>
        private void ReportErrorState(ReportErrorStateErrors error, byte[] data = null)
        {
            DisplayLogHelper.Add(LOG_PREFIX, $"{nameof(error)}={error}", data, false);

            if (BootMode == BootStatusResponse.BootModeStatusValues.ApplicationMode)
            {
                var combined = new List<byte>() { (byte)error };
                if (data != null)
                {
                    combined.AddRange(data);
                }

                mPcCommunicationManager.CommandSend(HardwareCommands.ReportErrorState, combined.ToArray());
            }
        }

        #endregion ErrorState

        #region PC Connection Changed Events

        /// <summary>
        /// Every connection change cancels any pending post-connect check. A connect in
        /// ApplicationMode then schedules CheckForUnexpectedUnlock after one second, while a
        /// disconnect only cancels.
        /// </summary>
        private void OnPcConnectionChangedEvent(bool isConnected)
        {
            DisplayLogHelper.Add(LOG_PREFIX, $"{nameof(isConnected)} = {isConnected}", "-");

            lock (mConnectTokenLock)
            {
                mConnectTasksCancelToken?.Cancel();
            }

            if (isConnected && BootMode == BootStatusResponse.BootModeStatusValues.ApplicationMode)
            {
                // The task keeps its own token, so it checks and disposes the right one even if a
                // later event replaces the field.
                CancellationTokenSource localConnectTasksCancelToken = new CancellationTokenSource();

                lock (mConnectTokenLock)
                {
                    mConnectTasksCancelToken = localConnectTasksCancelToken;
                }

                Task.Run(() =>
                {
                    // A connection change within this one-second window cancels the check, so
                    // rapid reconnects lead to at most one unlock check.
                    Thread.Sleep(1000);

                    if (localConnectTasksCancelToken.IsCancellationRequested)
                    {
                        DisplayLogHelper.Add(LOG_PREFIX, $"OnPcConnectionChangedEvent: Aborting cancelled task", "-");
                    }
                    else
                    {
                        mLockManager.CheckForUnexpectedUnlock();
                    }

                    // Disposal and clearing happen under the same lock as the Cancel call. The
                    // field is cleared only if it still holds this token, so a newer pending check
                    // is never lost and Cancel is never called on a disposed source.
                    lock (mConnectTokenLock)
                    {
                        localConnectTasksCancelToken.Dispose();

                        if (localConnectTasksCancelToken == mConnectTasksCancelToken)
                        {
                            mConnectTasksCancelToken = null;
                        }
                    }
                });
            }
        }

        #endregion PC Connection Changed Events

        #region Command Handling

        /// <summary>
        /// Handler factory handed to PC_CommunicationManager, which calls it once per command.
        /// Supported commands get a new handler wired to the relevant manager. Listed but
        /// unsupported commands get NotSupported, and unknown values outside the noted range get
        /// BadCommand. In BootMode, any handler whose BootModeSupport is false is replaced by a
        /// NonBootMode response.
        /// </summary>
        private ICommandHandler GetCommandHandler(HardwareCommands command)
        {
            ICommandHandler handler = null;

            switch (command)
            {
                case HardwareCommands.BatteryEjectMode:
                    handler = new PowerSystem.BatteryEjectModeHandler(mPowerSystemMonitor.UpdateBatteryEjectMode);
                    break;

                case HardwareCommands.BootLoaderExecute:
                    handler = new BootLoaderExecuteHandler(BootModeExecute);
                    break;

                case HardwareCommands.CameraEcho:
                    handler = new ToolControlHardware.LockBoardPi.PC_Communication.CameraEchoHandler();
                    break;

                case HardwareCommands.GetBootStatus:
                    // BootMode and the version are captured when the handler is created, not when
                    // it replies.
                    handler = new ToolControlHardware.LockBoardPi.PC_Communication.GetBootStatusHandler(BootMode, BootloaderVersionId);
                    break;

                case HardwareCommands.RequestBatteryControlStatus:
                    // A battery status request only kicks the power manager's health polling; the
                    // reply comes through the health updates.
                    handler = new PowerSystem.RequestBatteryControlStatusHandler(mPowerSystemMonitor.HealthPollingKick);
                    break;

                case HardwareCommands.RequestLockStatus:
                    handler = new LockSystem.RequestLockStatusHandler(mLockManager);
                    break;

                case HardwareCommands.SetCameraPowerState:
                    handler = new CameraSystem.SetCameraPowerStateHandler(mCameraManager);
                    break;

                case HardwareCommands.SetLockSwitchCount:
                    handler = new LockSystem.SetLockSwitchCountHandler(mLockManager);
                    break;

                case HardwareCommands.SetSystemLEDs:
                    handler = new IlluminationSystem.SetSystemLedHandler(mIlluminationManager);
                    break;

                case HardwareCommands.SetSystemMode:
                    handler = new SetSystemModeHandler(OnSystemModeChanged);
                    break;

                case HardwareCommands.LockBox:
                    handler = new LockSystem.LockBoxHandler(mLockManager);
                    break;

                case HardwareCommands.ReadChargerRegister:
                    handler = new PowerSystem.GetSmbRegisterHandler(mPowerSystemMonitor);
                    break;

                case HardwareCommands.SetPowerState:
                    // The handler gets two delegates: the first cuts power and the second turns
                    // off camera power and illumination, which are null-checked because either may
                    // not have been created.
                    handler = new SetPowerStateHandler(() =>
                     {
                         if (ResponsibleForGpioToKillPower)
                         {
                             // GpioInit starts this pin high, so writing false here is the
                             // transition that cuts power.
                             ChangeGpio(GPIO_Definition.PowerKill_ActiveLow, false);
                         }
                         else
                         {
                             // push work onto the operating system to run in the background
                             ProcessStartInfo info = new ProcessStartInfo("sudo", "shutdown -h now");
                             Process.Start(info);
                         }
                     }, () =>
                     {
                         mCameraManager?.SetAllCameras(false);
                         mIlluminationManager?.FullPowerDown();
                     });
                    break;

                case HardwareCommands.SelfUpdate:
                    // The only branch that can leave handler null, which the check below turns
                    // into HandlerCreateFailed.
                    handler = CreateSoftwareUpdateHandler();
                    break;

                case HardwareCommands.Reserved:
                case HardwareCommands.DrawerROIData:
                case HardwareCommands.TrainDrawerROIs:
                case HardwareCommands.DefineROI:
                case HardwareCommands.BoxStatus:
                case HardwareCommands.CameraHealth:
                case HardwareCommands.LockBoardHealth:
                case HardwareCommands.BadDrawerScanFault:
                case HardwareCommands.TakeImage:
                case HardwareCommands.ArchiveImage:
                case HardwareCommands.SendCalData:
                case HardwareCommands.BurnCameraWindowData:
                case HardwareCommands.SetCameraID:
                case HardwareCommands.SetSystemConfiguration:
                case HardwareCommands.SetCameraDrawerData:
                case HardwareCommands.SetCanvasOffsets:
                case HardwareCommands.ArchiveImageTransferComplete:
                case HardwareCommands.SetAuditImageOptions:
                case HardwareCommands.SetCameraDebugOptions:
                case HardwareCommands.ToolHistogramBitmap:
                case HardwareCommands.SetOperationalOptions:
                case HardwareCommands.ReportCalibrationData:
                case HardwareCommands.ArchiveJPEG:
                case HardwareCommands.SetSerialNumber:
                case HardwareCommands.CameraShutdown:
                case HardwareCommands.HardwareTest:
                case HardwareCommands.SetCutInValues:
                case HardwareCommands.BatteryControlStatusResponse:
                case HardwareCommands.FrontButtonPress:
                case HardwareCommands.DoorStatus:
                case HardwareCommands.RelayState:
                case HardwareCommands.ReportTagData:
                case HardwareCommands.ReportErrorState:
                case HardwareCommands.ReportDewarpTableAverages:
                case HardwareCommands.SendDewarpTableAverages:
                case HardwareCommands.FlashErase:
                case HardwareCommands.FlashProgram:
                case HardwareCommands.ResponseCmd:
                    // This will distinguish between 'in the enum and not supported' vs 'not in the enum'
                    handler = new ResponseHandler(HardwareResponseCodes.NotSupported, null);
                    break;

                default:
                    // Only values in this inclusive range get NotSupported; every other unlisted
                    // value is treated as a protocol error.
                    if ((int)command >= 0x8059 && (int)command <= 0x805C)
                    {
                        // Known command range that is not supported on this board
                        handler = new ResponseHandler(HardwareResponseCodes.NotSupported, null);
                    }
                    else
                    {
                        // This is a protocol failure, this command is not handled by this board
                        handler = new ResponseHandler(HardwareResponseCodes.BadCommand, null);
                    }
                    break;
            }

            if (handler == null)
            {
                handler = new ResponseHandler(HardwareResponseCodes.HandlerCreateFailed, null);
            }
            else
            {
                if (BootMode == BootStatusResponse.BootModeStatusValues.BootMode)
                {
                    if (handler.BootModeSupport == false)
                    {
                        handler = new ResponseHandler(HardwareResponseCodes.NonBootMode, null);
                    }
                }
            }

            return handler;
        }

        #endregion Command Handling

        #region Dispose

        /// <summary>
        /// Runs the unsubscribe actions first, then disposes the managers, and disposes the GPIO
        /// controller last because several managers drive GPIO through callbacks. The switch and
        /// expanders are set to null so the other managers' expander lambdas, which use ?., become
        /// no-ops.
        /// </summary>
        public virtual void Dispose()
        {
            mEventDisposalList.ForEach((d) => d.Invoke());

            if (mEnetSwitchManager != null)
            {
                mEnetSwitchManager.Dispose();
                mEnetSwitchManager = null;
            }

            if (mIO_3_3_V_Expander != null)
            {
                mIO_3_3_V_Expander.Dispose();
                mIO_3_3_V_Expander = null;
            }

            if (mIO_5_V_Expander != null)
            {
                mIO_5_V_Expander.Dispose();
                mIO_5_V_Expander = null;
            }

            mLockManager?.Dispose();

            mCameraManager?.Dispose();

            mPcCommunicationManager?.Dispose();

            mPowerSystemMonitor?.Dispose();

            mStatusLedManager?.Dispose();

            GpioControllerDispose();
        }

        #endregion Dispose

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property names come from CallerMemberName, and the event is raised through
        /// DispatcherInvoke at low priority so listeners run on the dispatcher's thread.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            DispatcherInvoke(false, () => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); });
        }

        #endregion INotifyPropertyChanged

        #region Init

        /// <summary>
        /// Starts bring-up without waiting for it. The order matters: GPIO comes before the
        /// expanders because their reset lines are GPIO pins. The expanders come before the
        /// managers whose callbacks write expander bits. The PC link comes before cameras because
        /// CameraSystemInit uses its send method, and illumination comes before cameras because the
        /// camera start callback sets FrontLeds. The PC link is started last, after boot mode is
        /// entered. An exception from any step is logged and stops the remaining steps.
        /// </summary>
        protected void Initialize()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Hooked up first so every later log line, including init errors, reaches
                    // CommunicationsLog.
                    DisplayLogHelper.UpdateDisplayCallback = (update) => { CommunicationsLog = update; };

                    DisplayLogHelper.Add(LOG_PREFIX, $"Starting...", "-");

                    GpioInit();

                    // Puts a 250 ms pause between pin setup and the first I2C expander access.
                    await Task.Delay(250);

                    IO_3_3V_Init();

                    IO_5V_Init();

                    StatusLedInit();

                    PC_CommunicationsInit();

                    EnetSwitchInit();

                    PowerSystemInit();

                    IlluminationSystemInit();

                    LockSystemInit();

                    CameraSystemInit();

                    BootModeExecute(BootStatusResponse.BootModeStatusValues.BootMode);

                    mPcCommunicationManager.Init();
                }
                catch (Exception ex)
                {
                    DisplayLogHelper.Add(LOG_PREFIX, ex.ToString(), "-");
                }
            });
        }

        /// <summary>
        /// Creates a manager, runs its setup and logs the outcome under the given title. A setup
        /// exception is only logged, and the created object is still returned and stored. A
        /// constructor exception is outside the try, so it propagates and aborts Initialize. A null
        /// factory yields null.
        /// </summary>
        private T InitializerWrapper<T>(Func<T> createManager, Action<T> postCreateAction, string title)
            where T : class
        {
            T result = createManager?.Invoke();
            try
            {
                postCreateAction?.Invoke(result);

                DisplayLogHelper.Add(title, "INITIALIZED", "-");
            }
            catch (Exception e)
            {
                DisplayLogHelper.Add(title, "ERROR = " + e.Message, "-");
            }
            return result;
        }

        #endregion Init

        #region Gpio

        /// <summary>
        /// Initialises the controller before any pin. Outputs start low except PowerKill and the
        /// two expander reset lines, which start high.
        /// </summary>
        private void GpioInit()
        {
            GpioControllerInit();

            InitGpioPin(GPIO_Definition.IO_3_3V_Int_ActiveLow, false);
            InitGpioPin(GPIO_Definition.Camera1PowerEnable, true);
            InitGpioPin(GPIO_Definition.Camera2PowerEnable, true);
            InitGpioPin(GPIO_Definition.PowerKill_ActiveLow, true, true);
            InitGpioPin(GPIO_Definition.Camera3PowerEnable, true);
            InitGpioPin(GPIO_Definition.ExpansionPowerEnable, true);
            InitGpioPin(GPIO_Definition.IO_3_3V_Reset_ActiveLow, true, true);
            InitGpioPin(GPIO_Definition.PowerButtonPush_ActiveLow, false);
            InitGpioPin(GPIO_Definition.Camera4PowerEnable, true);
            InitGpioPin(GPIO_Definition.IlluminationPowerEnable, true);
            InitGpioPin(GPIO_Definition.Camera6PowerEnable, true);
            InitGpioPin(GPIO_Definition.IO_5V_Reset_ActiveLow, true, true);
            InitGpioPin(GPIO_Definition.DrawerSensor, false);
            InitGpioPin(GPIO_Definition.LockSensor, false);
            InitGpioPin(GPIO_Definition.I2C_SMB_Int_ActiveLow, false);
            InitGpioPin(GPIO_Definition.Camera5PowerEnable, true);
            InitGpioPin(GPIO_Definition.IO_5V_Int_ActiveLow, false);
        }

        #endregion Gpio

        #region Peripheral Init

        private void IO_3_3V_Init()
        {
            // The reset delegate passes the expander's requested level straight to its reset GPIO.
            // Connect is awaited with Wait, blocking the init task until the expander answers, and
            // then each port's output value is written before its configuration.
            mIO_3_3_V_Expander = InitializerWrapper<IO_Expander.PCAL6416A>(() => new IO_Expander.PCAL6416A(33, (x) => ChangeGpio(GPIO_Definition.IO_3_3V_Reset_ActiveLow, x), GetI2cProvider()),
            (mgr) =>
            {
                mgr.Connect().Wait();

                mgr.Output(IO_Expander.PCAL6416A.Ports.Port0, (byte)0x06);
                mgr.Configure(IO_Expander.PCAL6416A.Ports.Port0, (byte)0x60);
                mgr.Output(IO_Expander.PCAL6416A.Ports.Port1, (byte)0x20);
                mgr.Configure(IO_Expander.PCAL6416A.Ports.Port1, (byte)0x17);
            }, "IO 3.3V EXPANDER");
        }

        private void IO_5V_Init()
        {
            // Same sequence as the 3.3 V expander, with its own bus address, reset pin and port
            // values.
            mIO_5_V_Expander = InitializerWrapper<IO_Expander.PCAL6416A>(() => new IO_Expander.PCAL6416A(32, (x) => ChangeGpio(GPIO_Definition.IO_5V_Reset_ActiveLow, x), GetI2cProvider()),
            (mgr) =>
            {
                mgr.Connect().Wait();

                mgr.Output(IO_Expander.PCAL6416A.Ports.Port0, (byte)0x0a);
                mgr.Configure(IO_Expander.PCAL6416A.Ports.Port0, (byte)0x00);

                mgr.Output(IO_Expander.PCAL6416A.Ports.Port1, (byte)0x00);
                mgr.Configure(IO_Expander.PCAL6416A.Ports.Port1, (byte)0x00);
            }, "IO 5V EXPANDER");
        }

        private void StatusLedInit()
        {
            // Red and green each map to a single bit of the 3.3 V expander's Port1; Start runs
            // only after the manager is constructed.
            mStatusLedManager = InitializerWrapper<StatusLeds.StatusLedManager>(() => new StatusLeds.StatusLedManager(
                new Dictionary<StatusLeds.StatusLedManager.Colors, Action<bool>>() {
                { StatusLeds.StatusLedManager.Colors.Red, (newState) => { mIO_3_3_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port1, 64, 0); } },
                { StatusLeds.StatusLedManager.Colors.Green, (newState) => { mIO_3_3_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port1, 128, 0); } }
                }),
                (mgr) => mgr.Start(), "STATUS LEDs");
        }

        private void PowerSystemInit()
        {
            // The power manager gets an interrupt hook on the SMB line and a level reader that
            // inverts the pin, so it reports true while the line is low. The I2C provider is
            // fetched through a delegate on each use.
            mPowerSystemMonitor = InitializerWrapper<PowerSystemManager>(() => new PowerSystemManager((update) => PowerSystemManagerDisplay = update, (callback) => CreateInterruptHandler(GPIO_Definition.I2C_SMB_Int_ActiveLow, callback, true), () => !ReadGpioPin(GPIO_Definition.I2C_SMB_Int_ActiveLow), () => GetI2cProvider()),
                (mgr) =>
                {
                    // Connect receives a callback that drives one Port1 bit of the 3.3 V expander,
                    // and init blocks until Connect completes.
                    mgr.Connect((newState) => { mIO_3_3_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port1, 32, 0); }).Wait();
                }
                , "POWER");
        }

        private void PC_CommunicationsInit()
        {
            // GetCommandHandler becomes the per-command factory. The connection subscription is
            // paired with an unsubscribe action that Dispose runs.
            mPcCommunicationManager = InitializerWrapper(() => new PC_Communication.PC_CommunicationManager(GetCommandHandler, CommunicationHardwareLayerGetter), (mgr) =>
            {
                mgr.ConnectionChangedEvent += OnPcConnectionChangedEvent;
                mEventDisposalList.Add(() => mgr.ConnectionChangedEvent -= OnPcConnectionChangedEvent);
            }, "PC COMMUNICATIONS");
        }

        private void EnetSwitchInit()
        {
            // Each of the four callbacks inverts its state before writing a Port0 bit of the 3.3 V
            // expander, so true from the manager clears the bit. The SPI provider is fetched
            // lazily, and the bypass flag is read once here.
            mEnetSwitchManager = InitializerWrapper(() => new EthernetSwitch.EnetSwitchManager(
                (newState) => { mIO_3_3_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 2, 0); },
                (newState) => { mIO_3_3_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 8, 0); },
                (newState) => { mIO_3_3_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 4, 0); },
                (newState) => { mIO_3_3_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 16, 0); },
                BypassEnetSwitch, () => GetSpiProvider()), (mgr) =>
                {
                    mgr.Initialize();
                }, "ENET");
        }

        private void IlluminationSystemInit()
        {
            // Three callbacks write Port0 bits of the 5 V expander without inversion, and the
            // fourth switches the illumination power GPIO. The bypass flag is applied in
            // Initialize.
            mIlluminationManager = InitializerWrapper(() => new IlluminationSystem.IlluminationManager(
                (newState) => { mIO_5_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port0, 64, 0); },
                (newState) => { mIO_5_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port0, 128, 0); },
                (newState) => { mIO_5_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port0, 32, 0); },
                (newState) => ChangeGpio(GPIO_Definition.IlluminationPowerEnable, newState)
                ), (mgr) =>
                {
                    mgr.Initialize(BypassIllumination);
                }, "ILLUMINATION");
        }

        private void LockSystemInit()
        {
            // No post-create action is passed, so the wrapper only logs INITIALIZED. The manager
            // gets expander outputs, the lock sensor reader, a diagnostics dump of both expanders,
            // the error reporter, a lock-sensor interrupt hook and a dispatcher wrapper that runs
            // actions at high priority.
            mLockManager = InitializerWrapper(() => new ToolControlHardware.LockBoardPi.LockSystem.LockManager(
                (newState) => { mIO_5_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port0, 4, 8); },
                (newState) => { mIO_5_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 16, 0); },
                (newState) => { mIO_3_3_V_Expander?.Change(newState, IO_Expander.PCAL6416A.Ports.Port0, 128, 0); },
                () => ReadGpioPin(GPIO_Definition.LockSensor),
                () =>
                {
                    DisplayLogHelper.Add("LOCK DIAGNOSTICS 5V", mIO_5_V_Expander.LogInfo(), "-");
                    DisplayLogHelper.Add("LOCK DIAGNOSTICS 3.3V", mIO_3_3_V_Expander.LogInfo(), "-");
                },
                ReportErrorState,
                (callback) => CreateInterruptHandler(GPIO_Definition.LockSensor, callback, false),
                (action) => { DispatcherInvoke(true, () => action()); }
                ), null, "LOCK");
        }

        private void CameraSystemInit()
        {
            // Power delegates are ordered by array position: Camera4, 3, 2, 1, 5, 6. Two
            // single-bit 5 V expander outputs are inverted. Start needs the PC link's send method
            // and switches the illumination manager's front LEDs.
            mCameraManager = InitializerWrapper(() => new CameraSystem.CameraManager(
               (newState) => { mIO_5_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 1, 0); },
               new Action<bool>[] { (newState) => ChangeGpio(GPIO_Definition.Camera4PowerEnable, newState),
                        (newState) => ChangeGpio(GPIO_Definition.Camera3PowerEnable, newState),
                        (newState) => ChangeGpio(GPIO_Definition.Camera2PowerEnable, newState),
                        (newState) => ChangeGpio(GPIO_Definition.Camera1PowerEnable, newState),
                        (newState) => ChangeGpio(GPIO_Definition.Camera5PowerEnable, newState),
                        (newState) => ChangeGpio(GPIO_Definition.Camera6PowerEnable, newState),
               },
               (newState) => { mIO_5_V_Expander?.Change(!newState, IO_Expander.PCAL6416A.Ports.Port0, 2, 0); },
               BypassCameras), (mgr) =>
               {
                   mgr.Start(mPcCommunicationManager.CommandSend, (isOn) => mIlluminationManager.FrontLeds = isOn);
               }, "CAMERA");
        }

        #endregion Peripheral Init

        #region System Mode

        /// <summary>
        /// Stored before the steps run so CameraModeChange can pass the new mode to the camera
        /// manager.
        /// </summary>
        private SystemModes mSystemMode;

        /// <summary>
        /// Picks the step list for the mode, with Production and MaintenanceUnlocked sharing one
        /// list, and runs it through ProcessQueue. An unlisted mode throws before any step runs and
        /// before responseCallback is called, but after mSystemMode has been updated.
        /// </summary>
        public void OnSystemModeChanged(SystemModes mode, Action<HardwareResponseCodes> responseCallback)
        {
            mSystemMode = mode;

            List<Action<Action<HardwareResponseCodes>>> actionList;
            switch (mode)
            {
                case SystemModes.Powerdown:
                    actionList = PowerDownMode_GetActionList();
                    break;

                case SystemModes.MaintenanceLocked:
                    actionList = MaintenanceLockedMode_GetActionList();
                    break;

                case SystemModes.Production:
                case SystemModes.MaintenanceUnlocked:
                    actionList = ProductionMode_GetActionList();
                    break;

                case SystemModes.Sleep:
                    actionList = SleepMode_GetActionList();
                    break;

                case SystemModes.Suspend:
                    actionList = SuspendMode_GetActionList();
                    break;

                default:
                    throw new NotImplementedException(mode.ToString());
            }

            // The queue is consumed by ProcessQueue, one step dequeued per completed step.
            Queue<Action<Action<HardwareResponseCodes>>> actionQueue = new Queue<Action<Action<HardwareResponseCodes>>>(actionList);
            ProcessQueue(HardwareResponseCodes.Success, actionQueue, responseCallback);
        }

        /// <summary>
        /// Cameras and switch 2 are woken before the lights and the camera mode change, and the
        /// unlock comes last, so a failing earlier step leaves the box locked.
        /// </summary>
        private List<Action<Action<HardwareResponseCodes>>> ProductionMode_GetActionList()
        {
            return new List<Action<Action<HardwareResponseCodes>>>()
                              {
                                   mCameraManager.Wake,
                                   mEnetSwitchManager.WakeSwitch2,
                                   mIlluminationManager.RearOnly,
                                   CameraModeChange,
                                   mLockManager.Unlock
                              };
        }

        /// <summary>
        /// Wakes cameras and switch 2, locks, applies the camera mode, then turns all lights off.
        /// </summary>
        private List<Action<Action<HardwareResponseCodes>>> SuspendMode_GetActionList()
        {
            return new List<Action<Action<HardwareResponseCodes>>>()
                              {
                                   mCameraManager.Wake,
                                   mEnetSwitchManager.WakeSwitch2,
                                   mLockManager.Lock,
                                   CameraModeChange,
                                   mIlluminationManager.AllOff
                              };
        }

        /// <summary>
        /// Locks first, and switch 2 sleeps only after the cameras have reached sleep.
        /// </summary>
        private List<Action<Action<HardwareResponseCodes>>> SleepMode_GetActionList()
        {
            return new List<Action<Action<HardwareResponseCodes>>>()
                {
                mLockManager.Lock,
                CameraModeChange,
                mIlluminationManager.AllOff,
                mCameraManager.WaitForSleep,
                mEnetSwitchManager.SleepSwitch2
                };
        }

        /// <summary>
        /// Same as suspend except that the illumination is left as it is.
        /// </summary>
        private List<Action<Action<HardwareResponseCodes>>> MaintenanceLockedMode_GetActionList()
        {
            return new List<Action<Action<HardwareResponseCodes>>>()
                              {
                                   mCameraManager.Wake, mEnetSwitchManager.WakeSwitch2,
                                   mLockManager.Lock,
                                   CameraModeChange
                              };
        }

        /// <summary>
        /// Cameras only wait for power-down after the mode change and lights off; locks and the
        /// switch are untouched.
        /// </summary>
        private List<Action<Action<HardwareResponseCodes>>> PowerDownMode_GetActionList()
        {
            return new List<Action<Action<HardwareResponseCodes>>>()
                               {
                                    CameraModeChange,
                                    mIlluminationManager.AllOff,
                                    mCameraManager.WaitForPowerDown
                               };
        }

        /// <summary>
        /// Runs one step on a pool thread and passes it a continuation that recurses with the
        /// step's result. A non-success result stops the chain and reports that code, and an empty
        /// queue reports Success. A step that throws synchronously reports StateChangeFailure. Each
        /// step must call its callback exactly once: never calling it leaves responseCallback
        /// uncalled, and calling it twice dequeues an extra step. For example, if Lock reports a
        /// failure in the sleep list, the four later steps are skipped and the caller gets that
        /// code.
        /// </summary>
        private void ProcessQueue(HardwareResponseCodes result, Queue<Action<Action<HardwareResponseCodes>>> actionQueue, Action<HardwareResponseCodes> responseCallback)
        {
            if (result == HardwareResponseCodes.Success && actionQueue.Count > 0)
            {
                var nextAction = actionQueue.Dequeue();

                Action<HardwareResponseCodes> nextResult = (actionResult) => ProcessQueue(actionResult, actionQueue, responseCallback);

                Task.Run(() =>
                {
                    try
                    {
                        nextAction(nextResult);
                    }
                    catch (Exception e)
                    {
                        DisplayLogHelper.Add("SYSTEM MODE CHANGE", "ERROR = " + e.Message, "-");

                        responseCallback(HardwareResponseCodes.StateChangeFailure);
                    }
                });
            }
            else
            {
                responseCallback(result);
            }
        }

        /// <summary>
        /// Adapts the camera manager's mode change to the step signature, using the mode saved in
        /// mSystemMode.
        /// </summary>
        private void CameraModeChange(Action<HardwareResponseCodes> callback)
        {
            mCameraManager.OnSystemModeChanged(mSystemMode, callback);
        }

        #endregion System Mode
    }
}
