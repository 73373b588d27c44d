/*
 * Simulates the keyless-entry hardware without a board. The mock itself is the command executer
 * and the lock status provider. It answers lock-state, lock-move and lock-delay commands on
 * background tasks, with delayed byte responses. The public flags LockIsClosed, UnlockedWithKey,
 * MoveLockWillFail and FollowLockMoveWithSpontaneous shape those responses and can raise
 * UnexpectedIsLockedStatusChange as if it were a spontaneous board event.
 * mSpontaneousEventAlreadySent allows one such key event between lock moves. Battery readings come
 * from the simulator handed to the base, and buzzer requests beep on Windows.
 */
using System;
using GuiShared;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Hardware.LockStatus;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using GuiShared.Device.Hardware.Commands;
using ToolControlHardware.Communication.Commands;
using System.Threading;
using Common;
using Common.EventAggregator.Events;
using ToolControlSystem.Wcf;
using GuiShared.Device.Hardware.Mocks;
using GuiShared.Events;

namespace KeylessEntry.Hardware
{
    public class KeylessEntryHALMock : AbstractHALMock, IKeylessEntryHAL, IHardwareCommandExecuter, ILockStatusProvider
    {
        public IDisposable BoardControlHardware { get; set; } = null;

        public KeylessEntryHALMock(IDeviceInfoBase deviceInfo, bool simulateInitWithWait = true)
            : base(deviceInfo, simulateInitWithWait, ConditionCodes.NoError, null, new LockBoardPiBatterySystemSimulatorVM(deviceInfo, BatteryControlConfig.ReadBatteryStatusViaFirearm, false))
        {
            // Handled on a background thread; Shutdown unsubscribes it.
            deviceInfo.EventManager.GetEvent<BuzzerRequestEvent>().Subscribe(OnBuzzerRequested, ThreadOption.BackgroundThread, true);
        }


        private void OnBuzzerRequested(int obj)
        {
            if (OperatingSystem.IsWindows())
            {
                // 1000 Hz for 1000 ms; other platforms ignore the request.
                Console.Beep(1000, 1000);
            }
        }

        public void Shutdown(int removePowerSeconds, Action<ConditionCodes> callback)
        {
            mDeviceInfo.EventManager.GetEvent<BuzzerRequestEvent>().Unsubscribe(OnBuzzerRequested);
            // removePowerSeconds is ignored by the mock.
            base.Shutdown(callback);
        }

        #region IHAL implementations

        public IBatteryStatusProvider BatteryStatusInterface
        {
            // Null while the base reports the battery system as not valid; assigning always
            // throws.
            get => BatterySystemValidForReturn() ? BatterySystem : null; set => throw new NotSupportedException();
        }

        IHardwareInitializer IKeylessEntryHAL.GetInitializer(WcfDeviceParameters deviceParameters)
        {
            return GetInitializer();
        }

        public void SendCommandToDevice(IGenericCommandProvider<HardwareCommands> provider)
        {
            // Responses are an ack byte and a response code, the lock state query's followed by
            // the lock state; ProcessResponse must come before Finished.
            if (provider is GetLockStateCommand)
            {
                Common.BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    Thread.Sleep(50);
                    // A key unlock counts as open even when the lock itself is closed. Example:
                    // LockIsClosed true with UnlockedWithKey true sends 1.
                    bool isClosed = LockIsClosed && !UnlockedWithKey;
                    provider.ProcessResponse(new byte[] {
                    0, // Ack
                    0, // No error
                    (byte)(isClosed ? 0 : 1),
                });
                    provider.Finished();
                });
            }
            else if (provider is MoveBoxLockCommand)
            {
                // Get the isLocking state by decoding the next byte
                byte[] bytes = provider.GetCommandPayload();
                // A first payload byte of zero is read as a lock request; any other value is read
                // as an unlock.
                var isLocking = bytes[0] == 0;

                _ = Common.BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    ///Doesn't matter for the mock but on the arduino it takes 500mS for each 400ms pulse
                    Thread.Sleep(1000);

                    mSpontaneousEventAlreadySent = false; //To avoid false spontaneous unlocks messing everything up.  IRL pulse lengths are long enough to avoid spontaneous events

                    HardwareResponseCodes LockResponseCode;
                    // A forced failure answers ClosedOBSensor for a lock and OpenedOBSensor for an
                    // unlock. With the key used, a lock is refused with ClosedOBSensor and an
                    // unlock answers Command. Only the last branch changes LockIsClosed. Example:
                    // a lock request with no failure and no key answers Command and sets
                    // LockIsClosed to true.
                    if (MoveLockWillFail) LockResponseCode = isLocking ? HardwareResponseCodes.ClosedOBSensor : HardwareResponseCodes.OpenedOBSensor;
                    else if (UnlockedWithKey)
                        LockResponseCode = isLocking? HardwareResponseCodes.ClosedOBSensor:HardwareResponseCodes.Command; ///Don't lock if cover is open
                    else
                    {
                        LockResponseCode = HardwareResponseCodes.Command;
                        LockIsClosed = isLocking;
                    }

                    provider.ProcessResponse(new byte[]
                    {
                        0, // No error
                        (byte)LockResponseCode,
                    });
                    provider.Finished();

                    // Runs after Finished, so the caller sees the move complete and then an event
                    // undoing it. After a lock, LockIsClosed becomes false and
                    // UnexpectedIsLockedStatusChange(false) is raised. Setting the flag stops key
                    // changes from adding another event.
                    if (FollowLockMoveWithSpontaneous)
                    {
                         _ = Common.BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                        {
                            LockIsClosed = !isLocking;
                            mSpontaneousEventAlreadySent = true;
                            UnexpectedIsLockedStatusChange?.Invoke(!isLocking);
                        });
                    }
                });
            }
            else if (provider is SetLockDelayCommand)
            {
                _ = Common.BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    Thread.Sleep(50);
                    // Always answers no error; the delay values in the command are not kept.
                    provider.ProcessResponse(new byte[]
                    {
                        0, // No error
                        0,
                    });
                    provider.Finished();
                });
            }
            else throw new NotImplementedException(provider.GetType().Name);
        }


        #endregion IHAL

        #region Interface simulation

        /// <summary>
        /// The simulated state starts locked, with no key used and no spontaneous event sent.
        /// </summary>
        private bool mLockIsClosed = true;
        private bool mUnlockedWithKey = false;
        private bool mSpontaneousEventAlreadySent = false;
        private bool mMoveLockWillFail = false;
        private bool mFollowLockMoveWithSpontaneous = false;

        public bool LockIsClosed
        {
            get => mLockIsClosed;
            set
            {
                mLockIsClosed = value;
                OnPropertyChanged(nameof(LockIsClosed));
            }
        }

        public bool UnlockedWithKey
        {
            get => mUnlockedWithKey;
            set
            {
                // Events fire only on a real change, only while the lock is closed and only if
                // none was sent since the last lock move. Turning the key on raises false and
                // turning it off raises true.
                if (mUnlockedWithKey != value) // so we only trigger when the value changes
                {
                    //Spontaneous events are something that, rarely, come from the arduino
                    if (value)
                    {
                        // key was just used to unlock
                        if (mLockIsClosed)
                        {
                            if (!mSpontaneousEventAlreadySent)
                            {
                                mSpontaneousEventAlreadySent = true;
                                UnexpectedIsLockedStatusChange?.Invoke(false);
                            }
                        }
                    }
                    else
                    {
                        // key was just used to lock
                        if (mLockIsClosed)
                        {
                            if (!mSpontaneousEventAlreadySent)
                            {
                                mSpontaneousEventAlreadySent = true;
                                UnexpectedIsLockedStatusChange?.Invoke(true);
                            }
                        }
                    }
                }

                // Assigned and notified even when the value is unchanged.
                mUnlockedWithKey = value;
                OnPropertyChanged(nameof(UnlockedWithKey));
            }
        }

        public bool MoveLockWillFail
        {
            get => mMoveLockWillFail;
            set
            {
                mMoveLockWillFail = value;
                OnPropertyChanged(nameof(MoveLockWillFail));
            }
        }

        public bool FollowLockMoveWithSpontaneous
        {
            get => mFollowLockMoveWithSpontaneous;
            set
            {
                mFollowLockMoveWithSpontaneous = value;
                OnPropertyChanged(nameof(FollowLockMoveWithSpontaneous));
            }
        }
        #endregion Interface simulation


        #region ILockStatusProvider
        public event Action ConnectionLostEvent;
        public event Action<bool> UnexpectedIsLockedStatusChange;

        public IHardwareCommandExecuter LockBoardPiInterface
        {
            // The mock serves as its own command executer; assigning throws.
            get => this;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Computed from the current state; assignments are ignored.
        /// </summary>
        public bool WasUnlockedAtStartupSticky { get => !LockIsClosed || UnlockedWithKey; set { } }
        public ILockStatusProvider LockStatusProvider
        {
            get => this;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Explicit implementation so IHardwareCommandExecuter.DeviceId returns the base's value.
        /// </summary>
        int IHardwareCommandExecuter.DeviceId => base.DeviceId;



        #endregion ILockStatusProvider
    }
}
