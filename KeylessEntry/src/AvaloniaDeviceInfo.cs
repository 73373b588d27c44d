/*
 * Ties the shared device base to this hardware: Avalonia builders and operations, the
 * keyless-entry state manager, setup managers and a service connection. Startup errors are held
 * back until the hardware layer finishes starting. Before that, HandleInitCondition only
 * initializes location info and creates the state manager. The state manager then calls
 * OnHardwareLayerInitComplete, which marks hardware ready and then either shows the stored
 * initialization error or starts device setup. Showing the error hands it back to
 * HandleInitCondition, which now passes it to the base class. The service interfaces return null
 * whenever the connection manager is absent or not connected.
 */
using ToolControlSystem;
using ToolControlSystem.Enums;
using GuiShared;
using GuiShared.Device.NewDeviceSetup;
using KeylessEntry.ServiceInterface;
using System;
using GuiShared.Device;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using KeylessEntry.Hardware;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace KeylessEntry
{
    public class AvaloniaDeviceInfo : AbstractDeviceBase
    {
        private GuiShared.Device.IStateManagerBase mHardwareLayer;
        private DeviceServiceConnectionManager mServiceConnectionManager;
        private bool mHardwareInitCompleted = false;

        public AvaloniaDeviceInfo(DeviceInitializerResults initResults) : base(initResults, new DisplayManagerBaseBuilderAvalonia(), new DisplayManagerBaseOperationsAvalonia())
        {
            EmbeddedDisplay = new EmbeddedDisplayManager(this, 4, 18, 4, true);
        }

        public override void Dispose()
        {
            // The connection manager and the hardware layer are each nulled after disposal, so a
            // second Dispose call skips them.
            if (mServiceConnectionManager != null)
            {
                mServiceConnectionManager.Dispose();
                mServiceConnectionManager = null;
            }

            if (HardwareLayer != null)
            {
                HardwareLayer.Dispose();
                // Going through the property raises a change notification for bindings on
                // HardwareLayer.
                HardwareLayer = null;
            }

            base.Dispose();
        }

        protected override void AddLogRolloverDetails(System.Text.StringBuilder logInfo)
        {
            base.AddLogRolloverDetails(logInfo);

            // nothing extra at this time
        }

        protected override string GetProcessorInfoForDeviceDb()
        {
            return "dummy processor info (to do)";
        }

        protected override AbstractNewDeviceSetup GetNewDeviceSetupManager()
        {
            try
            {
                // Any failure reading the recovery file is logged and swallowed. A null result, an
                // inactive flag and an exception all fall through to the normal keyless-entry
                // setup.
                var deviceRecoveryInfo = DeviceRecoveryInfo.GetFromFile();

                if (deviceRecoveryInfo?.DeviceRecoveryIsActive ?? false)
                {
                    return new NewDeviceSetupDbRecover(this, deviceRecoveryInfo, new NewDeviceSetupNetBuilder(this));
                }
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex);
            }

            return new NewDeviceSetupKeylessEntry(this);
        }

        protected override GuiShared.IShutdownHandler GetShutdownHandler(ShutdownRequestInfo shutdownRequest)
        {
            // Passes the hardware layer as it is at call time, which is still null if
            // AssignHardwareLayer has not run.
            return new ShutdownHandlerKeylessEntry(this, shutdownRequest, HardwareLayer);
        }

        protected override AbstractDateChangeMonitor CreateDateChangeMonitor()
        {
            return null;
        }

        protected override void InitializeSubClass()
        {
            // The connection manager is only created when both a serial number and a server
            // computer name exist; otherwise the service properties below stay null.
            if (DeviceParameters.SerialNumber != null && DeviceParameters.ServiceConnectionParams?.ComputerName != null)
            {
                mServiceConnectionManager = new DeviceServiceConnectionManager(DeviceParameters.SerialNumber, DeviceParameters.ServiceConnectionParams, this, new ServiceConnectorNet());
            }
        }

        public override bool DeferInitErrorHandling => true;

        protected override void HandleInitCondition(ToolControlException initCondition)
        {
            // Before hardware is ready, the condition itself is not handled here. Setup continues
            // with location info and then the state manager, whose completion callback revisits
            // the stored error.
            if (!mHardwareInitCompleted)
            {
                // ignore errors until hardware init complete ... then continue setup

                InitializeDeviceLocationAndEventInfo();

                AssignHardwareLayer();
            }
            else
            {
                // continue to handle init condition in base class
                base.HandleInitCondition(initCondition);
            }
        }

        protected override void InitializeDeviceLocationAndEventInfoNoSerialNumber()
        {
            // Used when no serial number is known. It fills the device and location with fixed
            // values and -1 ids, and shares one location object as both the current and the device
            // location.
            Device = new WcfDevice { ToolId = -1, SerialNumber = "Z9EAA000" };
            DeviceParameters.HardwareConfig = DeviceHardwareTypes.KeylessEntry;
            CurrentLocation = new WcfLocation(LocationTypes.KeylessAccess) { Id = -1, Name = "UNDEFINED SN" };
            DeviceLocation = CurrentLocation;
        }

        protected override GuiShared.ILogInScanManager CreateLogInListenerMananager()
        {
            return new LogInScanManagerKeylessEntry(this);
        }
        
        protected override void AssignHardwareLayer()
        {
            HardwareLayer = new KeylessEntryStateManager(this, OnHardwareLayerInitComplete);
        }

        private void OnHardwareLayerInitComplete()
        {
            // Set first, so that the HandleInitCondition call made from the error path below goes
            // to the base class instead of recreating the hardware layer.
            mHardwareInitCompleted = true;

            if (mInitializationError != null)
            {
                // hardware init error - pass this up to base InitComplete handler (to initialize other info and sent deferred error using required locations/server link)

                if (HardwareLayer.HardwareInterface != null)
                {
                    // The initialization error is added to the hardware interface's extra
                    // conditions only when that interface exists.
                    HardwareLayer.HardwareInterface.AdditionalConditions.Add(mInitializationError.Condition);
                }

                // display local error only
                ExceptionHelper.ExceptionHandlerErrorCallback(ConditionLocations.AppInit, error => new ErrorMessageOverlayVM(error, this, () => OnShutdownRequest(new ShutdownRequestInfo(ShutdownTypes.Application, "Initialization error")))
                    .Launch(), () => this.HandleInitCondition(mInitializationError));
            }
            else
            {
                // start app setup
                var newDeviceSetup = GetNewDeviceSetupManager();

                // Setup is started only when the chosen manager reports that it is needed.
                if (newDeviceSetup.RequiresSetup())
                {
                    newDeviceSetup.StartSetupProcess();
                }
            }
        }
        
        // device interfaces
        public override IAdminClientService ServiceInterface => mServiceConnectionManager != null && mServiceConnectionManager.IsConnected ? mServiceConnectionManager.DeviceService : null;
        public override IFileStreamService StreamInterface => mServiceConnectionManager != null && mServiceConnectionManager.IsConnected ? mServiceConnectionManager.StreamService : null;
        public override WcfServiceInfo ServiceInfo => mServiceConnectionManager != null && mServiceConnectionManager.IsConnected ? mServiceConnectionManager.ServiceInfo : null;
        
        /// <summary>
        /// The setter raises property change so bindings and HardwareLayerBase readers see the new
        /// layer.
        /// </summary>
        public GuiShared.Device.IStateManagerBase HardwareLayer { get => mHardwareLayer; protected set { mHardwareLayer = value; OnPropertyChanged(); } }
        public override GuiShared.Device.IStateManagerBase HardwareLayerBase => HardwareLayer;

        public override bool CanDisplayQrCodes => false;
    }
}
