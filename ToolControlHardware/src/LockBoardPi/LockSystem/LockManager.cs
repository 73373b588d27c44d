/*
 * Runs a lock motor until the lock sensor reports the requested state, then reports the outcome
 * through a completion callback. Lock and Unlock start a run through the Run setter and arm a 3 s
 * timer. LockSensorChanged, which is registered with the sensor source in the constructor, stops
 * the motor after a configurable delay once the sensor matches the target, and reports Success,
 * LockFailed or MotorFailedToStop. If the sensor never reaches the target, the timer stops the
 * motor and reports the failure code for that direction. Sensor changes while no run is active are
 * reported as box locked or unlocked errors.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.LockSystem
{
	public class LockManager
	{
		private const string LOG_PREFIX = "LOCK";

		#region Props

		public bool IsLocked { get; private set; }

		public bool Run
		{
			get { return mRun; }
			set
			{
				if (mRun != value)
				{
					if (value)
					{
						// RunEnable - a lot of current is needed to make it spin
						mPowerController(true);

						// Asleep - Needs to be enabled before we run it
						mSleepController(false);

						// DriveEnable - Needs to be enabled before we run it
						mDriveController(true);
					}
					else
					{
						// DriveEnable - Reset this after
						mDriveController(false);

						// Asleep - Reset this last
						mSleepController(true);

						// RunEnable - Kill power after we stop running
						mPowerController(false);
					}

					// The stored flag changes only after all three actions succeed. If one throws,
					// Run still reports the old value, so callers can try again. Setting the
					// current value again does nothing.
					mRun = value;
				}
			}
		}

		/// <summary>
		/// This is the time in ms the motor keeps running after the sensor reports the target
		/// state. A value of 0 stops it as soon as the change arrives.
		/// </summary>
		public int LockDelay_ms { get; set; } = 0;
		public int UnlockDelay_ms { get; set; } = 0;

		#endregion Props

		#region Fields

		private readonly Action<bool> mPowerController;
		private readonly Action<bool> mSleepController;
		private readonly Action<bool> mDriveController;
		private readonly Action<Action> mPriorityDispatcher;
		private readonly Action mDiagnosticsLogger;

		/// <summary>
		/// This is true at start and after every timeout, so the next run that actually starts logs
		/// diagnostics once.
		/// </summary>
		private bool mLogNextGoodRun = true;
		private readonly Stopwatch sw;
		private Action<HardwareResponseCodes> mCompletedCallback;
		private bool mIsLocking;
		private readonly Func<bool> mIsLockedCallback;
		private bool mRun;
		private readonly Action<ReportErrorStateErrors, byte[]> mReportError;
		/// <summary>
		/// This stops LockSensorChanged from repeating spontaneous-change reports. StartRun clears
		/// it on every request.
		/// </summary>
		private bool mSpontaneousConditionSent;
		private Timer mTimeoutTimer;
		/// <summary>
		/// This blocks a second sensor event from re-entering the stop sequence while the first one
		/// is still busy-waiting.
		/// </summary>
		private bool mStoppingRun;

		#endregion Fields

		#region Constructors

		public LockManager(Action<bool> driveController, Action<bool> sleepController, Action<bool> powerController,
			Func<bool> isLockedCallback, Action logDiagnosticsCallback, Action<ReportErrorStateErrors, byte[]> reportError,
			Action<Action<bool>> addLockSensorChangeCallback, Action<Action> priorityDispatcher)
		{
			sw = new Stopwatch();
			mIsLockedCallback = isLockedCallback;
			IsLocked = mIsLockedCallback();
			mDriveController = driveController;
			mSleepController = sleepController;

			mPowerController = powerController;
			mPriorityDispatcher = priorityDispatcher;
			mDiagnosticsLogger = logDiagnosticsCallback;

			mReportError = reportError;

			// System.Timers.Timer repeats by default, which is why the elapsed handler stops it
			// first. Its handler runs on a thread-pool thread.
			mTimeoutTimer = new Timer {Interval = (3000d)};
			mTimeoutTimer.Elapsed += OnTimeoutTimer_Elapsed;

			// The handler is registered after every field is set, so a sensor change that arrives
			// right away finds the timer and callbacks ready.
			addLockSensorChangeCallback(LockSensorChanged);
		}

		#endregion Constructors

		#region Methods

		public void Dispose()
		{
			try
			{
				Run = false;
			}
			catch (Exception)
			{
				DisplayLogHelper.Add(LOG_PREFIX, $"Dispose failed to stop run", "-");
				try
				{
					Run = false;
				}
				catch (Exception)
				{
					DisplayLogHelper.Add(LOG_PREFIX, $"Dispose failed to stop run 2nd time", "-");
				}
			}

			sw.Stop();

			if (mTimeoutTimer != null)
			{
				mTimeoutTimer.Stop();
				mTimeoutTimer.Elapsed -= OnTimeoutTimer_Elapsed;
				mTimeoutTimer.Dispose();
				mTimeoutTimer = null;
			}
		}

		#region Commands

		public void Unlock(Action<HardwareResponseCodes> callback)
		{
			StartRun(false, callback);
		}

		public void Lock(Action<HardwareResponseCodes> callback)
		{
			StartRun(true, callback);
		}

		private void StartRun(bool isLocking, Action<HardwareResponseCodes> callback)
		{
			// A new request while the motor is running is rejected with Busy, and the callback of
			// the active run is left untouched.
			if (Run)
			{
				DisplayLogHelper.Add(LOG_PREFIX, $"Lock already running", "-");
				callback?.Invoke(HardwareResponseCodes.Busy);
				return;
			}

			mSpontaneousConditionSent = false;
			mIsLocking = isLocking;
			// If the last sensor reading already matches the target, the request succeeds at once
			// without powering the motor.
			if (isLocking == IsLocked)
			{
				callback?.Invoke(HardwareResponseCodes.Success);
				return;
			}

			try
			{
				mCompletedCallback = callback;
				sw.Restart();
				// If enabling the motor throws, the catch below reports the failure code for the
				// direction and the timer is never started.
				Run = true;
				if (mLogNextGoodRun)
				{
					try
					{
						DisplayLogHelper.Add(LOG_PREFIX, $"Trying to get good lock run reference", "-");
						mDiagnosticsLogger?.Invoke();
					}
					catch (Exception)
					{
						DisplayLogHelper.Add(LOG_PREFIX, $"Failure to log diagnostics", "-");
					}
					finally
					{
						mLogNextGoodRun = false;
					}
				}

				// The timer starts after the motor, so the 3000 ms count begins with the run.
				mTimeoutTimer.Start();
			}
			catch (Exception e)
			{
				var responseCode = mIsLocking ? HardwareResponseCodes.LockFailed : HardwareResponseCodes.UnlockFailed;
				DisplayLogHelper.Add(LOG_PREFIX, $"{responseCode} = {e.Message}", "-");
				callback?.Invoke(responseCode);
				return;
			}
		}

		private void OnTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			mTimeoutTimer.Stop();

			mLogNextGoodRun = true;
			try
			{
				try
				{
					mDiagnosticsLogger?.Invoke();
				}
				catch (Exception)
				{
					DisplayLogHelper.Add(LOG_PREFIX, $"Failure to log diagnostics", "-");
				}

				Run = false;
			}
			catch (Exception)
			{
				DisplayLogHelper.Add(LOG_PREFIX,
					$"Failure to stop run", "-");
				try
				{
					Run = false;
				}
				catch (Exception)
				{
					DisplayLogHelper.Add(LOG_PREFIX,
						$"2nd Failure to stop run", "-");
					// After two failed attempts the flag is forced off, so later requests are not
					// rejected as Busy.
					mRun = false;
				}
			}

			DisplayLogHelper.Add(LOG_PREFIX,
				$"TIMEOUT", "-");

			// A timeout always reports failure for the requested direction, whether or not
			// stopping succeeded.
			mCompletedCallback?.Invoke(mIsLocking ? HardwareResponseCodes.LockFailed : HardwareResponseCodes.UnlockFailed);
		}

		public void LockSensorChanged(bool isLocked)
		{
			// The cached state follows every sensor event before any other check, including events
			// outside a run.
			IsLocked = isLocked;
			DisplayLogHelper.Add(LOG_PREFIX,
				$"{nameof(isLocked)}={isLocked}", "-");

			if (Run)
			{
				// The run ends only when the new sensor state equals the target. A change in the
				// other direction during a run is just logged.
				if (mIsLocking == IsLocked && !mStoppingRun)
				{
					mTimeoutTimer.Stop();
					mStoppingRun = true;
					// This records the time from motor start to the sensor change. The stopwatch
					// is then reused to time the delay.
					var motorRunTimeToSensorChange = sw.ElapsedMilliseconds;
					sw.Restart();
					var delay = mIsLocking ? LockDelay_ms : UnlockDelay_ms;
					var failedToStopMotor = false;
					// This busy-waits on the sensor callback's thread. For example, with
					// LockDelay_ms 20 the motor runs about 20 ms past the sensor change before Run
					// is cleared.
					while (sw.IsRunning && (sw.ElapsedMilliseconds < delay))
					{
					}

					try
					{
						Run = false;
					}
					catch (Exception)
					{
						DisplayLogHelper.Add(LOG_PREFIX,
							$"Failed to stop run", "-");
						try
						{
							Run = false;
						}
						catch (Exception)
						{
							DisplayLogHelper.Add(LOG_PREFIX,
								$"Failed to stop run 2nd time", "-");
							mRun = false;
							failedToStopMotor = true;
						}
					}

					// postStop covers the delay plus the time taken by the stop sequence.
					var postStop = sw.ElapsedMilliseconds;
					sw.Stop();

					DisplayLogHelper.Add(LOG_PREFIX,
						$"{nameof(mIsLocking)}={mIsLocking};{nameof(delay)}={delay};" +
						$"{nameof(postStop)}={postStop};{nameof(motorRunTimeToSensorChange)}={motorRunTimeToSensorChange};", "-");

					// MotorFailedToStop wins if both stop attempts threw. Otherwise the sensor is
					// read again directly, and a mismatch with the target gives LockFailed in
					// either direction.
					var result = failedToStopMotor ? HardwareResponseCodes.MotorFailedToStop :
						(mIsLocking != mIsLockedCallback()) ? HardwareResponseCodes.LockFailed : HardwareResponseCodes.Success;

					mStoppingRun = false;

					// The completion callback runs on a thread-pool task, not on the thread that
					// delivered the sensor event.
					Task.Run(() =>
					{
						mCompletedCallback?.Invoke(result);
					});
				}
				else
				{
					// Not sure how we'd get here, our states are all kind of reversed from what we expect, all we can do is abort.

					DisplayLogHelper.Add(LOG_PREFIX,
						$"UNEXPECTED CHANGE WHILE RUNNING - {nameof(IsLocked)}={IsLocked}", "-");
				}
			}
			else
			{
				DisplayLogHelper.Add(LOG_PREFIX,
					$"SPONTANEOUS CHANGE - {nameof(IsLocked)}={IsLocked}", "-");
				// Diagnostics are logged on every spontaneous change, even when the error report
				// below is suppressed.
				mDiagnosticsLogger?.Invoke();

				if (!mSpontaneousConditionSent)
				{
					ReportSpontaneousChange();
				}
			}
		}

		/// <summary>
		/// This reports whenever the cached state is unlocked, ignoring the once-only flag, and it
		/// then sets that flag.
		/// </summary>
		public void CheckForUnexpectedUnlock()
		{
			if (!IsLocked)
			{
				ReportSpontaneousChange();
			}
		}

		private void ReportSpontaneousChange()
		{
			// The error is reported with no payload. Its kind follows the cached state at the time
			// of the report.
			mReportError?.Invoke(IsLocked ? ReportErrorStateErrors.BoxLockedEvent : ReportErrorStateErrors.BoxUnlockedEvent, null);
			mSpontaneousConditionSent = true;
		}

		#endregion Commands

		#endregion Methods
	}
}
