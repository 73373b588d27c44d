/*
 * Brings up the lock board at startup and fills in the HAL's interface slots. Start pairs two
 * command exchangers, gives one end to the board-side mediator and connects the other end. The
 * first connection change sends a reboot. Its response, or any later connection change, builds the
 * PC-side LockBoardPiHW, publishes its interfaces into the HAL and sends the lock delays. The
 * finished callback gets NoError once the delay command answers, or LockBoardTimeout from a
 * 30-second timer if no PC side exists by then.
 */
using System;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.LockBoard_PI;
using GuiShared.ViewModels;
using KeylessEntry.Hardware.LockBoardPi;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
namespace KeylessEntry.Hardware
{
    class Initializer : IHardwareInitializer
    {
        private IKeylessEntryHAL mHAL;
        private readonly WcfDeviceParameters mDeviceParameters;
        private LockBoardPiMediatorAUI mHwSide;
        private GuiShared.Device.Hardware.Commands.CommandExchanger mPcSideHwInterface;
        private LockBoardPiHW mPcSide;
        private Action<ConditionInfo> mFinishedCallback;

        /// <summary>
        /// Set on the first connection change so the reboot goes out only once per Initializer;
        /// every later change goes straight to building the PC side.
        /// </summary>
        bool mRebootSent = false;

        public event Action<string> StatusUpdated;

        internal Initializer(IKeylessEntryHAL hal, WcfDeviceParameters deviceParameters)
        {
            mHAL = hal;
            mDeviceParameters = deviceParameters;
        }

        public void Start(Action<ConditionInfo> callback)
        {
            // Kept in a field because both the timeout timer and OnSetLockDelayResponse answer it.
            mFinishedCallback = callback;
            GuiShared.Device.Hardware.Commands.CommandExchangePair pair = new GuiShared.Device.Hardware.Commands.CommandExchangePair();
            // The right side drives the board-side mediator; the left side is the PC end that
            // LockBoardPiHW later sends commands through.
            GuiShared.Device.Hardware.Commands.CommandExchanger mHwSideHwInterface = pair.RightSide;
            mPcSideHwInterface = pair.LeftSide;

            Common.Log.Write("Creating LockBoardPiMediatorAUI");
            mHwSide = new LockBoardPiMediatorAUI(mHwSideHwInterface);
            mHAL.BoardControlHardware = mHwSide;

            StatusUpdated.Invoke("About to connect");

            Common.Log.Write("Connecting to PC side comm");
            mPcSideHwInterface.ConnectionChangedEvent += PcSideHwInterface_ConnectionChangedEvent;
            mPcSideHwInterface.StartConnecting();

            // Where no board answers (none fitted, or its start failed) the init ends with an error.
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                // Times out only while no PC side has been built and the callback is still held;
                // the callback is taken and cleared before the call, so the timer reports at most
                // once.
                if (mPcSide == null && mFinishedCallback != null)
                {
                    var callback = mFinishedCallback;
                    mFinishedCallback = null;
                    callback(new ConditionInfo(ConditionCodes.LockBoardTimeout, ConditionLocations.HardwareInitializer));
                }
            }, TimeSpan.FromSeconds(30));
        }

        private void PcSideHwInterface_ConnectionChangedEvent(ToolControlHardware.Communication.Commands.ICommandExchanger hw, bool isConnected)
        {
            StatusUpdated.Invoke($"Connection changed: {isConnected}");
            // isConnected is not checked, so a disconnect event takes the same path as a connect.
            if(!mRebootSent)
            {
                mRebootSent = true;
                var Reboot = new RebootCommand(OnBootExecuteResponse);
                hw.CommandSend(Reboot.GetHardwareCommand(), Reboot.GetCommandPayload());
            }
            else
            {
                OnBootExecuteResponse(CommandResults.Success);
            }
        }

        private void OnBootExecuteResponse(CommandResults results)
        {
            StatusUpdated.Invoke($"Boot execute response: {results}");
            // The reboot result is not looked at; each call builds a new LockBoardPiHW and
            // replaces the HAL's interface, lock status and battery properties with it and its
            // providers.
            mPcSide = new LockBoardPiHW(mPcSideHwInterface, BatteryControlConfig.ReadBatteryStatusViaFirearm);
            mHAL.LockBoardPiInterface = mPcSide;
            mHAL.LockStatusProvider = mPcSide.LockStatusProvider;
            mHAL.BatteryStatusInterface = mPcSide.BatteryStatusProvider;

            // The unlock and lock delay counts come from the device parameters; init finishes only
            // when this command answers.
            mPcSide.SendCommandToDevice(new SetLockDelayCommand(mDeviceParameters.UnlockDelayCount, mDeviceParameters.LockDelayCount, OnSetLockDelayResponse));
        }

        private void OnSetLockDelayResponse(CommandResults results)
        {
            StatusUpdated.Invoke($"Set Lock delay response: {results}");
            // Reports NoError whatever the delay result was.
            mFinishedCallback?.Invoke(new ConditionInfo(ConditionCodes.NoError, ConditionLocations.InitEnd));
        }
    }
}
