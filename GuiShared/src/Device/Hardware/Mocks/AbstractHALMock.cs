/*
 * Simulates the hardware abstraction layer's initialize and shutdown for a device with no real
 * hardware behind it. A caller picks a result code and optional additional conditions while
 * IsInitializing is true. GetInitializer then hands delegates to a HardwareInitializerMock. When
 * that initializer calls back InitializeResult, initialization ends, the selection is frozen and
 * SuccessfulInit is set. Subclasses adjust it through virtual hooks for the available conditions,
 * details text, success test and shutdown delay. An optional battery system simulator is held here
 * and disposed with it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using ToolControlSystem;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlSystem.Enums;
using System.Linq;

namespace GuiShared.Device.Hardware.Mocks
{
    public abstract class AbstractHALMock : NotifyPropertyChangedBase, IDisposable
    {
        protected IDeviceInfoBase mDeviceInfo;
        private ConditionCodes mSelectedInitResult;

        private bool mIsInitializing = true;
        private bool mSuccessfulInit = false;
        private readonly bool mSimulateInitWithWait;
        private readonly List<ConditionCodes> mSelectedInitAdditionalConditions;
        protected bool mBatterySystemInitError = false;

        /// <summary>
        /// A null additional-results list becomes an empty list, so the add/remove and logging
        /// paths never see null. GetAvailableInitializeConditions is virtual and runs here, before
        /// a derived constructor body, so overrides must not rely on fields that the derived
        /// constructor sets.
        /// </summary>
        protected AbstractHALMock(IDeviceInfoBase deviceInfo, bool simulateInitWithWait = true, ConditionCodes initializeResult = ConditionCodes.Success, List<ConditionCodes> initializeAdditionalResults = null, AbstractBatterySystemSimulatorVM batterySystem = null)
        {
            mDeviceInfo = deviceInfo;
            mSimulateInitWithWait = simulateInitWithWait;
            mSelectedInitResult = initializeResult;
            mSelectedInitAdditionalConditions = initializeAdditionalResults ?? new List<ConditionCodes>();
            InitConditions = GetAvailableInitializeConditions();
            BatterySystem = batterySystem;
        }

		/// <inheritdoc />
		public virtual void Dispose()
        {
            // The simulator is disposed once and then nulled, so a second Dispose does nothing.
            if (BatterySystem != null)
            {
                BatterySystem.Dispose();
                BatterySystem = null;
            }
        }

        protected virtual List<ConditionCodes> GetAvailableInitializeConditions()
        {
            return new List<ConditionCodes> { ConditionCodes.Success, ConditionCodes.ToolCapDetached, ConditionCodes.InterlockFault };
        }

        public bool IsInitializing
        {
            get => mIsInitializing;
            set
            {
                mIsInitializing = value;
                OnPropertyChanged("IsInitializing");
            }
        }

        public bool SuccessfulInit
        {
            get => mSuccessfulInit;
            set
            {
                mSuccessfulInit = value;
                OnPropertyChanged("SuccessfulInit");
            }
        }

        public List<ConditionCodes> InitConditions { get; }

        public ConditionCodes SelectedInitResult
        {
            get => mSelectedInitResult;
            set
            {
                // A new choice is taken only while initialization is pending. After
                // InitializeResult clears IsInitializing, the reported result is frozen.
                if (mSelectedInitResult != value && IsInitializing)
                {
                    mSelectedInitResult = value;
                    OnPropertyChanged("SelectedInitResult");
                }
            }
        }

        protected virtual string GetInitDetailsString()
        {
            return null;
        }

        protected IHardwareInitializerExpanded GetInitializer()
        {
            // Re-arms IsInitializing so that a fresh initializer run accepts new selections. The
            // wait argument is 5 when simulated waiting is on and 0 otherwise.
            IsInitializing = true;

            return new HardwareInitializerMock(true, mSimulateInitWithWait ? 5 : 0, 
                InitializeResult,
                InitializeAdditionalConditionsResult, 
                InitializerUtilityCallback, 
                "Simulating HW init", 
                GetInitDetailsString());
        }

        protected virtual void InitializerUtilityCallback(ConditionInfo result) { }

        private ConditionCodes InitializeResult()
        {
            // Cleared before logging and returning, which locks SelectedInitResult and
            // ChangeAdditionalInitConditions against further edits.
            IsInitializing = false;
			Log.Write($"Returning simulated hardware initialize result of {SelectedInitResult}");

            SuccessfulInit = InitializeResultWasSuccess();
            return SelectedInitResult;
        }

        protected virtual bool InitializeResultWasSuccess()
        {
            return SelectedInitResult == ConditionCodes.Success;
        }

        private List<ConditionCodes> InitializeAdditionalConditionsResult()
        {
            Log.Write("Returning simulated hardware initialize additional conditions of " + string.Join(",", mSelectedInitAdditionalConditions));
            // Returns the live list held in the field, not a copy.
            return mSelectedInitAdditionalConditions;
        }

        protected void ChangeAdditionalInitConditions(bool isAdding, ConditionCodes additionalCondition)
        {
            // Edits are dropped once initialization has ended. Add allows duplicates, and Remove
            // drops only the first match.
            if (IsInitializing)
            {
                if (isAdding)
                {
                    mSelectedInitAdditionalConditions.Add(additionalCondition);
                }
                else
                {
                    mSelectedInitAdditionalConditions.Remove(additionalCondition);
                }
            }
        }

        protected virtual int ShutdownMockDelayMilliSecs => 0;

		/// <summary>
		/// Simulates the shutdown process.
		/// </summary>
		/// <param name="callback">A callback invoked with the result of the shutdown process.</param>
		public void Shutdown(Action<ConditionCodes> callback)
		{
			Log.Write("Mock Shutdown");
			// The optional delay and the callback both run inside the delegate passed to
			// BackgroundTaskWithExceptionLoggingAsync. The callback always receives Success.
			BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => {
                if (ShutdownMockDelayMilliSecs > 0)
                {
                    Thread.Sleep(ShutdownMockDelayMilliSecs);
                }
				callback(ConditionCodes.Success);
			});
		}

        public AbstractBatterySystemSimulatorVM BatterySystem { get; private set; }

        protected bool BatterySystemValidForReturn()
        {
            // False when there is no battery system (the null falls back to true and is then
            // negated), while a battery reset is active, or after a battery init error.
            return !(BatterySystem?.BatteryResetActive ?? true) && !mBatterySystemInitError;
        }

        public int DeviceId => 0;
    }
}
