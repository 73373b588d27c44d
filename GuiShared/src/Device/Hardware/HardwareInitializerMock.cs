using System;
using System.Collections.Generic;
using System.Linq;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware
{
    /// <summary>
    /// Mock class for emulating the HardwareInitializer class by simulating its HW Init process
    /// </summary>
    public class HardwareInitializerMock : IHardwareInitializerExpanded, IHardwareInitializer
    {
        #region Fields

        #region Construction and Destruction

        /// <summary>
        /// Whether or not the HW will successfully initialize.
        /// </summary>
        private readonly bool mInitWillSucceed;

        /// <summary>
        /// Callback to call with success or failed condition if hw will initialize or not.
        /// </summary>
        private readonly Action<ConditionInfo> mMockUtilityCallback;

        /// <summary>
        /// Gets the desired result for starting HW initialization.  If null,
        /// will check mInitWillSucceed to determine if HW will initialize or not.
        /// </summary>
        private readonly Func<ConditionCodes> mResultGetter;

        /// <summary>
        /// Gets the additional conditions codes during initialization to be published to any callback subscribers.
        /// </summary>
        private readonly Func<List<ConditionCodes>> mAdditionalConditionsGetter;

        /// <summary>
        /// Gets the number of seconds to wait in order to simulate how long the hardware initializer takes
        /// </summary>
        private readonly int mInitDelaySeconds;

        /// <summary>
        /// Base status message for StatusUpdated
        /// </summary>
        private readonly string mStatusBaseMessage;

        /// <summary>
        /// A result message for constructing conditions about HW operation
        /// </summary>
        private readonly string mResultDetailsString;

        #endregion Construction and Destruction

        /// <summary>
        /// Contains all additional condition codes published to callback subscribers.
        /// </summary>
        public List<ConditionInfo> AdditionalConditions { get; private set; } = new List<ConditionInfo>();

        #endregion Fields

        #region Public functions

        /// <summary>
        /// A HW initializer handler that publishes hw initializer expanded events to subscribers.
        /// </summary>
        public event Action<string> StatusUpdated;

        /// <summary>
        /// Mock callback manager constructor for use with unit tests
        /// </summary>
        /// <param name="initWillSucceed">Whether or not the HW will successfully init</param>
        /// <param name="initDelaySeconds">Number of seconds to simulate Init</param>
        /// <param name="resultGetter">Optional getter for returning the correct result for starting HW initialization.</param>
        /// <param name="additionalConditionsGetter">Optional getter for returning any additional conditions to be published as StatusUpdated events</param>
        /// <param name="mockUtilityCallback">Optional callback for mimic's telemetry's utility callback</param>
        /// <param name="statusBaseMessage">base message to use for StatusUpdated message</param>
        /// <param name="resultDetailsString">base message to use for resulting condition creation</param>
        public HardwareInitializerMock(bool initWillSucceed, 
            int initDelaySeconds = 5, 
            Func<ConditionCodes> resultGetter = null, 
            Func<List<ConditionCodes>> additionalConditionsGetter = null,
            Action<ConditionInfo> mockUtilityCallback = null,
            string statusBaseMessage = "Simulating HW init", 
            string resultDetailsString = null)
        {
            // Only stores settings; nothing runs until Start is called, so one mock can be started
            // more than once.
            mInitWillSucceed = initWillSucceed;
            mMockUtilityCallback = mockUtilityCallback;
            mInitDelaySeconds = initDelaySeconds;
            mResultGetter = resultGetter;
            mAdditionalConditionsGetter = additionalConditionsGetter;
            mStatusBaseMessage = statusBaseMessage;
            mResultDetailsString = resultDetailsString;
        }

        /// <summary>
        /// Starts a background task, watches it, and then calls passed callback when it
        /// finishes.  If there is a mock callback, it will call it prior to calling back.
        /// </summary>
        /// <param name="callback">Callback to call indicating result of start operation.</param>
        public void Start(Action<ConditionInfo> callback)
        {
            // The work runs on a background task, so Start returns at once and the callback
            // arrives later on another thread.
            ErrorHandlerFactory.BackgroundTaskWithErrorCallback(ConditionLocations.HardwareInitializerMock, callback, () =>
            {
                ConditionCodes result;
                // simulate how long it takes to run the hardware initializer
                for (var i = mInitDelaySeconds; i > 0; i--)
                {
                    // The countdown reports from mInitDelaySeconds down to 1, one message a
                    // second, e.g. a delay of 3 gives "...: 3", "...: 2", "...: 1". A delay of
                    // zero or less sends no status and finishes at once.
                    StatusUpdated?.Invoke($"{mStatusBaseMessage}: {i}");
                    // Blocks the background thread for one second per count, so the whole run
                    // takes about mInitDelaySeconds seconds.
                    System.Threading.Thread.Sleep(1000);
                }

                // pass additional conditions from mock if there are any
                if (mAdditionalConditionsGetter != null)
                {
                    // The property is replaced with a new list rather than added to, so each Start
                    // keeps only the latest run's conditions. The conditions carry the
                    // HardwareInitializer location rather than the mock's, so they read like the
                    // real initializer's.
                    AdditionalConditions = mAdditionalConditionsGetter().Select(r => new ConditionInfo(r, ConditionLocations.HardwareInitializer, mResultDetailsString)).ToList();
                }

                // A supplied result getter wins over initWillSucceed; the flag is read only when
                // no getter was given.
                if (mResultGetter != null)
                {
                    result = mResultGetter();
                }
                else
                {
                    // Determine what to return based on initWillSucceed.
                    result = mInitWillSucceed
                        ? ConditionCodes.Success
                        : ConditionCodes.Failed;
                }

                // Call utility manager callback if there is one
                try
                {
                    // The hook receives the same condition the caller will get, unless it throws
                    // to change it.
                    mMockUtilityCallback?.Invoke(new ConditionInfo(result, ConditionLocations.HardwareInitializer, mResultDetailsString));
                }
                catch (ToolControlException ex)
                {
                    // A ToolControlException thrown by the utility hook replaces the result with
                    // its own condition, so the hook can turn a success into a failure before the
                    // caller sees it. Other exception types are not caught here and leave this
                    // task.
                    result = ex.Condition.Condition;
                }

                // Callback!
                callback?.Invoke(new ConditionInfo(result, ConditionLocations.HardwareInitializer, mResultDetailsString));
            });
        }
        #endregion
    }
}
