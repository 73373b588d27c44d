/*
 * Runs a device boot sequence as a state machine. Start moves from Idle to InitialBootStatusQuery
 * and sends a boot status query. Replies arrive through the hardware interface's MessageReceived
 * event into the derived class's OnHardwareResponse. ProcessBootStatus then chooses between
 * switching the device's boot mode, starting a programming attempt, or finishing. Every end path
 * goes through Finished, which returns the state to Idle and calls the abstract
 * OnBootProcessFinished. Commands sent with a positive timeout go through the
 * CommunicationRetryer, and if it gives up, the run ends with ConditionCodes.Timeout.
 */
using System;
using System.Threading;
using GuiShared;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.ViewModels;
using ToolControlHardware.Communication.Commands;
using Common;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.Boot
{
    public abstract class Bootloader : IHardwareInitializer
    {
        /// <summary>
        /// Sent as the single payload byte of the boot initiate command by SendBootExecuteCommand.
        /// </summary>
        public const byte BOOT_EXECUTE_CONFIRM_BYTE = 0xA3;

        /// <summary>
        /// Seeds mRemainingProgramAttempts in the constructor; this class itself only reads that
        /// counter, for logging.
        /// </summary>
        private const int ALLOWED_PROGRAMMING_ATTEMPTS = 2;

        protected string mIdentifier;
        protected ushort mExpectedVersion;
        protected ushort mExpectedChecksum;
        protected System.Action<ToolControlSystem.ConditionInfo> mResultsCallback;
        /// <summary>
        /// Idle means no boot run is active; Start throws unless the state is Idle, and Finished
        /// always puts it back to Idle.
        /// </summary>
        protected BootLoaderStates mCurrentState;
        protected int mRemainingProgramAttempts;
        /// <summary>
        /// Used for boot status queries; a positive value routes them through the retry monitor,
        /// while zero or less would send them once with no timeout.
        /// </summary>
        protected readonly int mStandardTimeoutMillisecs;

        protected IHardwareInterface mHardwareInterface;
        protected CommunicationRetryer mRetryMonitor;

        public event Action<string> StatusUpdated;

		/// <summary>
		/// Set by SendCommandToDevice just before each send, so it names the last command issued
		/// whether or not a reply has come.
		/// </summary>
		protected HardwareCommands mPreviousCommand = HardwareCommands.None;

        protected Bootloader(string identity, IHardwareInterface hwInterface,
            ushort version, ushort checksum, int standardTimeoutMillisecs, int commandRetryAttempts)
        {
            mIdentifier = identity;
            mHardwareInterface = hwInterface;
            // Both subscriptions are removed in Dispose, so the handlers stay attached until then.
            mHardwareInterface.MessageReceived += OnHardwareResponse;
            mHardwareInterface.ConnectionChangedEvent += OnHardwareInterfaceConnectionChanged;
            mRetryMonitor = new CommunicationRetryer(commandRetryAttempts, true, identity);

            mExpectedVersion = version;
            mExpectedChecksum = checksum;
            mCurrentState = BootLoaderStates.Idle;
            mRemainingProgramAttempts = ALLOWED_PROGRAMMING_ATTEMPTS;
            mStandardTimeoutMillisecs = standardTimeoutMillisecs;
        }

        /// <summary>
        /// Unhooks the events and disposes the retryer; the null checks make a second call do
        /// nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (mHardwareInterface != null)
            {
                mHardwareInterface.MessageReceived -= OnHardwareResponse;
                mHardwareInterface.ConnectionChangedEvent -= OnHardwareInterfaceConnectionChanged;
                mHardwareInterface = null;
            }

            if (mRetryMonitor != null)
            {
                mRetryMonitor.Dispose();
                mRetryMonitor = null;
            }
        }

        /// <summary>
        /// The callback is stored before the first query goes out, so a reply that arrives straight
        /// away already has somewhere to report.
        /// </summary>
        public virtual void Start(Action<ToolControlSystem.ConditionInfo> callback)
        {
            if (mCurrentState == BootLoaderStates.Idle)
            {
                mResultsCallback = callback;
                mCurrentState = BootLoaderStates.InitialBootStatusQuery;
                SendBootStatusCommand();
            }
            else
                throw new InvalidOperationException("Attempt to BootDevice when a boot operation is already active");
        }

        /// <summary>
        /// Ends the run with BootCancelled whatever the current state is, including Idle.
        /// </summary>
        public void CancelBootProcess()
        {
            Finished(ConditionCodes.BootCancelled);
        }

        protected virtual string LogCurrentState()
        {
            return $"Current State = {mCurrentState} remaining attempts {mRemainingProgramAttempts}";
        }

        protected void SendStatusMessage(string message)
        {
            StatusUpdated?.Invoke(message);
        }

		/// <summary>
		/// A timeout of zero or less sends once with no retry, as SendBootExecuteCommand does. A
		/// positive timeout hands the retry monitor a resend action and a failure action, and the
		/// failure action ends the run with Timeout.
		/// </summary>
		protected void SendCommandToDevice(HardwareCommands command, byte[] payload, int timeoutMillisecs)
		{
            mPreviousCommand = command;
            if (timeoutMillisecs <= 0)
            {
                mHardwareInterface.CommandSend(command, payload);
            }
            else
            {
                mRetryMonitor.SendCommandWithRetry(
                    () => mHardwareInterface.CommandSend(command, payload),
                    () => OnRetryMonitorFailed(),
                    timeoutMillisecs, command.ToString());
            }
        }

        private void OnRetryMonitorFailed()
		{
            Finished(ConditionCodes.Timeout);
        }

        protected abstract void OnBootProcessFinished(ConditionCodes result, ConditionLocations? location, string details);

		protected virtual void OnHardwareInterfaceConnectionChanged(object sender, bool isConnected)
        {
        }

        /// <summary>
        /// Logs only real outcomes, since None means success. The state is reset before
        /// OnBootProcessFinished runs, so an override that calls Start again does not hit the
        /// already-active check.
        /// </summary>
        protected virtual void Finished(ConditionCodes results, ConditionLocations? location = null, string details=null)
		{
			if (results != ConditionCodes.None)
			{
                Log.Write($"{mIdentifier}: Result {results} {LogCurrentState()}");
            }
			mCurrentState = BootLoaderStates.Idle;
            OnBootProcessFinished(results, location, details);
        }
        
        /// <summary>
        /// All three values must match. For example, a matching version and calculated checksum
        /// with a different stored checksum still returns false.
        /// </summary>
        protected virtual bool BootStatusIsValid(BootStatusResponse reportedBootStatus)
        {
            return  reportedBootStatus.Version == mExpectedVersion &&
                    reportedBootStatus.CalculatedChecksum == mExpectedChecksum &&
                    reportedBootStatus.StoredChecksum == mExpectedChecksum;
        }

        protected abstract void OnHardwareResponse(HardwareCommands command, byte[] payload);
        
        /// <summary>
        /// In InitialBootStatusQuery, a device in boot mode with a valid image moves to
        /// FinalBootStatusQuery and has its mode changed, and an invalid image starts programming.
        /// A device not in boot mode has its mode changed while the state stays unchanged. In
        /// FinalBootStatusQuery, success needs both a valid image and ApplicationMode. In any other
        /// state the status is only logged.
        /// </summary>
        protected virtual void ProcessBootStatus(BootStatusResponse reportedBootStatus)
        {
            Log.Write($"{mIdentifier}: {mCurrentState} {reportedBootStatus.LogInfo()}");
            if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
			{
				if (reportedBootStatus.BootModeStatus == BootStatusResponse.BootModeStatusValues.BootModeActive)
				{
					if (BootStatusIsValid(reportedBootStatus))
					{
						mCurrentState = BootLoaderStates.FinalBootStatusQuery;
						ChangeDeviceBootMode(reportedBootStatus);
					}
					else
					{
						ProgramAttemptStart(reportedBootStatus);
					}
				}
				else
				{
					ChangeDeviceBootMode(reportedBootStatus);
				}
			}
            else if (mCurrentState == BootLoaderStates.FinalBootStatusQuery)
            {
                if (BootStatusIsValid(reportedBootStatus) &&
                    reportedBootStatus.BootModeStatus == BootStatusResponse.BootModeStatusValues.ApplicationMode)
                {
                    mCurrentState = BootLoaderStates.Idle;
                    Finished(ConditionCodes.None);
                }
                else
                {
                    Log.Write(Log.Type.ERROR, mIdentifier + ": Invalid boot status");
                    Finished(ConditionCodes.BootVerifyInvalidBootStatus);
                }
            }
        }
        /// <summary>
        /// Called both for a valid image in boot mode and for a device not in boot mode; in the
        /// second case the state is still InitialBootStatusQuery when it runs.
        /// </summary>
        protected abstract void ChangeDeviceBootMode(BootStatusResponse reportedBootStatus);

        protected abstract void ProgramAttemptStart(BootStatusResponse reportedBootStatus);
        
        protected void SendBootExecuteCommand()
		{
            // Sent with timeout 0, so it goes out once and is not retried.
            SendCommandToDevice(HardwareCommands.BOOT_INITIATE_BOOT_COMMAND, new[] {BOOT_EXECUTE_CONFIRM_BYTE}, 0);
		}

        protected void SendBootStatusCommand()
		{
            // Uses the standard timeout, so a lost status reply is resent by the retry monitor.
            SendCommandToDevice(HardwareCommands.BOOT_STATUS_COMMAND, new byte[0], mStandardTimeoutMillisecs);
		}
        /// <summary>
        /// Of these states, this class itself uses only Idle, InitialBootStatusQuery and
        /// FinalBootStatusQuery.
        /// </summary>
        protected enum BootLoaderStates
        {
            Idle,
            InitialBootStatusQuery,   // queries the mode, will jump to one of next two depending on what it sees.
            Erasing,
            Programming,
            ProgrammingFinalize,
            FinalBootStatusQuery,   // queries the mode like before, verifies if mode is -> Application and checksums match
            ManualCommands, 
        };
    }
}
