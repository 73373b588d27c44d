/*
 * Drives a service-join overlay. It obtains join info and runs a time-sync check when the subclass
 * supports it, then a TCP ping. If the ping passes, it runs the subclass's join BackgroundWorker
 * and shows each step as a diagnostic monitor. Activate reaches OnJoinInfoAcquired either with
 * complete join info that was passed in or through the subclass's credential prompt.
 * mCurrentMonitor is the step on display, and mOverallMonitor is the join monitor that gets the
 * final result. The worker's completion sets FinishCondition, which OnFinished passes to the
 * callback.
 */
using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Input;
using System.ServiceModel.Channels;
using GuiShared.Events;
using GuiShared.ServiceInterface;
using Common;
using Database;
using GuiShared.Diagnostics;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared.ViewModels
{
	public delegate void SubKeyUpdate(int newSubKey);

	public abstract class AbstractJoinServiceOverlayVM : AbstractDiagnosticsVM
	{
		#region Subclasses

		public enum DiagnosticTests
		{
			JoinProcess,
			Ping,
			TimeSync,
			TcpPing,
			StatusMessage,
		}

		#endregion

		#region Fields

		private JoinServiceInfo mJoinInfo;
		protected readonly string mDeviceSerialNumber;
		protected readonly IDeviceInfoBase mDeviceInfo;

		/// <summary>
		/// Non-null only while a join worker exists, and CancelCommandExecute uses this to decide
		/// whether it can request cancellation.
		/// </summary>
		private BackgroundWorker mJoinBGW;
		private readonly Action<object> mCallback;
		protected readonly bool mLaunchedAtStartup;
		private DiagnosticTestMonitor mCurrentMonitor;
		private DiagnosticTestMonitor mOverallMonitor;
		/// <summary>
		/// Guards the check-and-switch of mCurrentMonitor in OnBGWProgressChanged.
		/// </summary>
		private readonly object mLockObject;

		/// <summary>
		/// Set after a username failure so that the next retry goes back through the credential
		/// prompt instead of reusing JoinInfo. It is cleared each time the worker completes.
		/// </summary>
		bool mForceCredentialPromptAtTryAgain = false;

		#endregion

		protected AbstractJoinServiceOverlayVM(IDeviceInfoBase info, string deviceSerialNumber, JoinServiceInfo joinInfo, Action<object> callback, bool launchedAtStartup)
			: base(GUIStrings.ServiceConnection, info, enableSettingsCommand: true)
		{
			mDeviceInfo = info;
			mDeviceSerialNumber = deviceSerialNumber;
			mJoinInfo = joinInfo;
			mCallback = callback;
			mLaunchedAtStartup = launchedAtStartup;
			mLockObject = new object();
		}

		#region Overrides

		protected abstract void SettingsMenuExecute();
		protected abstract void GetJoinInfoProcess(Action<JoinServiceInfo, ConditionInfo> callback);
		protected abstract bool SupportsTimeSync();
		protected abstract bool ExecuteTimeSyncTest(DiagnosticTestMonitor testMonitor);
		protected abstract BackgroundWorker GetJoinProcessBackgroundWorker();

		#endregion

		#region Properties

		public static DiagnosticTestMonitor TestMonitorFactory(DiagnosticTests test, string detail = null)
		{
			// The enum value becomes the monitor's integer key. Only TimeSync gets the
			// custom-current-state monitor type, and StatusMessage uses the caller's detail text.
			switch (test)
			{
				case DiagnosticTests.JoinProcess:
					return new DiagnosticTestMonitor((int)test, $"{GUIStrings.JoinRequest} {DateTime.Now:T}", ConditionLocations.EstablishingServiceConnection, false, false);
				case DiagnosticTests.Ping:
					return new DiagnosticTestMonitor((int)test, "PING", ConditionLocations.PingTestFinished, false, false);
				case DiagnosticTests.TimeSync:
					return new DiagnosticsCustomCurrentStateTestMonitor((int)test, GUIStrings.TimeSync, ConditionLocations.TimeSynchronizationTest);
				case DiagnosticTests.TcpPing:
					return new DiagnosticTestMonitor((int)test, "TCP Ping", ConditionLocations.TcpPingTestFinished, false, false);
				case DiagnosticTests.StatusMessage:
					return new DiagnosticTestMonitor((int)test, detail, ConditionLocations.ServiceJoinFinish, false, false);
				default:
					throw new NotImplementedException(test.ToString());
			}
		}

		/// <summary>
		/// Replaces mCurrentMonitor, appends the new monitor to TestItems and starts it. The
		/// previous monitor is not finished here, so callers finish it first when that is needed.
		/// </summary>
		private void SetupDiagnosticMonitor(DiagnosticTests test, string detail = null)
		{
			mCurrentMonitor = TestMonitorFactory(test, detail);

			AddTestItem(mCurrentMonitor);
			mCurrentMonitor.Start(true);
		}

		private bool CancellationPending { get; set; }

		protected JoinServiceInfo JoinInfo
		{
			get => mJoinInfo;
			set
			{
				mJoinInfo = value;
				OnPropertyChanged(nameof(JoinInfo));
			}
		}

		#region Commands

		protected ICommand GetDiagnosticsMenuCommand(Action test, ConditionLocations location, bool allowWithMissingJoinInfo = false)
		{
			// Enabled only when the last run did not succeed, no process is active, and JoinInfo
			// is present unless allowWithMissingJoinInfo is set. The ping tests dereference
			// JoinInfo, so they depend on this check.
			return mDeviceInfo.CommandFactory.Create<AbstractJoinServiceOverlayVM, bool, bool, JoinServiceInfo>(x => test.Invoke(), this, x => x.Successful, y => y.ProcessActive, z => z.JoinInfo,
				(success, active, joinInfo) => !success && !active && (allowWithMissingJoinInfo || joinInfo != null), location, HandlerType.DisplayOverlay_Background, true);
		}

		protected override ICommand SettingsCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
		{
			// Settings stay available only when idle and not successful, and only if the base
			// settings flag is enabled.
			return Info.CommandFactory.Create(x => SettingsMenuExecute(), this, x => x.ProcessActive, x => x.Successful, (active, successful) => !active && !successful && mSettingsCommandBaseEnabled, defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile);
		}

		void ChangeCredentialsCommandExecute()
		{
			// ProcessActive is set before the prompt, and OnJoinInfoAcquired clears it again if no
			// info comes back.
			ProcessActive = true;
			GetJoinInfoProcess(OnJoinInfoAcquired);
		}

		private void RetryJoinCommandExecute()
		{
			// We need to retry the join. If a credential update is not required
			// then don't bother with the get join info process.

			if (mForceCredentialPromptAtTryAgain)
			{
				ChangeCredentialsCommandExecute();
			}
			else
			{
				// Reuses the current JoinInfo with a success condition made up here, so the prompt
				// is skipped.
				OnJoinInfoAcquired(JoinInfo, new ConditionInfo(ConditionCodes.Success, ConditionLocations.AttemptingServiceJoin));
			}
		}

		private void DiagnosticsRunSeparateTest(Func<bool> test)
		{
			try
			{
				ProcessActive = true;
				UpdateTestInfo();
				ClearTestItems();
				// The test's bool result is discarded because the monitor records the outcome. The
				// finally block clears ProcessActive even if the test throws.
				test.Invoke();
			}
			finally
			{
				ProcessActive = false;
			}
		}

		private void PingTestCommandExecute()
		{
			DiagnosticsRunSeparateTest(PingTestWrapped);
		}

		private bool PingTestWrapped()
		{
			SetupDiagnosticMonitor(DiagnosticTests.Ping);
			// Reads the host name from JoinInfo, records the result on the ping monitor and also
			// returns it.
			return ServiceConnectionDiagnostics.PingTest(JoinInfo.ServiceConnectionParams.ComputerName, mCurrentMonitor);
		}

		private void TimeTestCommandExecute()
		{
			DiagnosticsRunSeparateTest(TimeTestWrapped);
		}

		private bool TimeTestWrapped()
		{
			SetupDiagnosticMonitor(DiagnosticTests.TimeSync);
			return ExecuteTimeSyncTest(mCurrentMonitor);
		}

		private void TcpPingCommandExecute()
		{
			DiagnosticsRunSeparateTest(TcpPingTestWrapped);
		}

		private bool TcpPingTestWrapped()
		{
			SetupDiagnosticMonitor(DiagnosticTests.TcpPing);
			return ServiceConnectionDiagnostics.TcpPingTest(JoinInfo.ServiceConnectionParams.ComputerName, JoinInfo.ServiceConnectionParams.Port, mCurrentMonitor, 8000);
		}

		#endregion

		#endregion

		public override void Activate()
		{
			//If the join info was passed in then use it
			if (JoinInfo != null && JoinInfo.IsCompleteInfoForJoin())
			{
				// The success condition passed here uses the EstablishingServiceConnection
				// location.
				OnJoinInfoAcquired(JoinInfo, new ConditionInfo(ConditionCodes.Success, ConditionLocations.EstablishingServiceConnection));
				return;
			}

			// Check if the info can be populated
			ChangeCredentialsCommandExecute();
		}

		protected override void CancelCommandExecute()
		{
			// While a process is active, cancel only asks the join worker to stop, and does
			// nothing during the pre-join checks when no worker exists. The overlay closes through
			// the base only when idle.
			if (ProcessActive)
			{
				if (mJoinBGW != null)
				{
					mJoinBGW.CancelAsync();
					return;
				}

				return;
			}

			base.CancelCommandExecute();
		}
		
		private void OnJoinInfoAcquired(JoinServiceInfo joinInfo, ConditionInfo conditionInfo)
		{
			JoinInfo = joinInfo;

			if (JoinInfo == null)
			{
				//Username / password was either cancelled or not saved
				Log.Write("Null info returned");
				ClearTestItems();
				// At startup the message also tells the user to restart. The monitor then gets the
				// incoming condition's developer info and finishes with JoinProcessFailed.
				SetupDiagnosticMonitor(DiagnosticTests.StatusMessage,
					GUIStrings.ServiceJoinNoInfoMessage + (mLaunchedAtStartup ? "\n" + GUIStrings.RestartIfCancelled : string.Empty));

				// Log the information reason for prompt
				mCurrentMonitor.UpdateDetails(conditionInfo.DevInfo());
				mCurrentMonitor.Finish(ConditionCodes.JoinProcessFailed);

				ProcessActive = false;
				return;
			}

			RunTestsThenStartProcess();
		}

		private void RunTestsThenStartProcess()
		{
			ProcessActive = true;

			ClearTestItems();
			UpdateTestInfo();

			SetupDiagnosticMonitor(DiagnosticTests.JoinProcess);
			mCurrentMonitor.UpdateDetails(JoinInfo.ServiceConnectionParams.DisplayDetails);
			// Keeps this join monitor so that ShowFinalDiagnosticsMessage can finish it with the
			// final result after later step monitors have replaced mCurrentMonitor.
			mOverallMonitor = mCurrentMonitor;

			ErrorHandlerFactory.BackgroundTaskWithDisplayHandler(ConditionLocations.AttemptingServiceJoin, mDeviceInfo, () =>
			{
				try
				{
					// The time-sync result is ignored, and only the TCP ping decides whether the
					// join starts.
					if (SupportsTimeSync())
					{
						TimeTestWrapped();
					}

					if (TcpPingTestWrapped())
					{
						StartJoinProcess();
					}
					else
					{
						// The TCP failure is captured before PingTestWrapped replaces
						// mCurrentMonitor. The final message therefore reports the TCP failure,
						// with the ICMP ping shown only as an extra entry.
						var finish = mCurrentMonitor.Result;
						FinishCondition = new ConditionInfo(finish.Condition, finish.Location);
						PingTestWrapped();
						// With mCurrentMonitor null, ShowFinalDiagnosticsMessage does not call
						// Finish on the ping monitor. The explicit location is required because
						// the fallback would read mCurrentMonitor.Location.
						mCurrentMonitor = null;
						ShowFinalDiagnosticsMessage(finish.Condition, finish.Location);
						ProcessActive = false;
					}
				}
				catch (Exception)
				{
					// ProcessActive is cleared before rethrowing to
					// BackgroundTaskWithDisplayHandler, so the commands are not left disabled.
					ProcessActive = false;
					throw;
				}
			});
		}

		private void StartJoinProcess()
		{
			ProcessActive = true;

			mJoinBGW = GetJoinProcessBackgroundWorker();
			// Handlers are attached before RunWorkerAsync and detached in OnBGWRunWorkerCompleted.
			mJoinBGW.ProgressChanged += OnBGWProgressChanged;
			mJoinBGW.RunWorkerCompleted += OnBGWRunWorkerCompleted;
			mJoinBGW.RunWorkerAsync();
		}

		/// <summary>
		/// Passed to mCallback by OnFinished. It stays null until a join attempt ends or the TCP
		/// check fails, and OnFinished then substitutes Cancelled.
		/// </summary>
		ConditionInfo FinishCondition;

		private void OnBGWRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{

			// The worker is released and the retry flag reset first, so a later cancel or retry
			// sees no worker. The branches below may set the flag again.
			mJoinBGW.ProgressChanged -= OnBGWProgressChanged;
			mJoinBGW.RunWorkerCompleted -= OnBGWRunWorkerCompleted;
			mJoinBGW.Dispose();
			mJoinBGW = null;
			mForceCredentialPromptAtTryAgain = false;

			if (e.Error != null)
			{
				if (e.Error is ToolControlException error)
				{
					FinishCondition = error.Condition;

					string details = string.Empty;
					// A validation error shows the exception message, and other tool-control
					// errors show the condition's own details.
					if (e.Error is ToolControlValidationException validation)
					{
						details = validation.Message;
					}
					else
					{
						details = error.Condition.Details;
					}

					//Write to the end test monitor after appending error details
					ShowFinalDiagnosticsMessage(error.Condition.Condition, error.Condition.Location, details);

					// 90 means that the credentials provided aren't for the device service.
					// We need to shut down and let the user re-start the app.
					if (error.Condition.Condition == ConditionCodes.InvalidNewAPIDevice)
					{
						Log.Write("Auto closing overlay to trigger required restart in case of alternate logged in state.");
						ProcessActive = false;
						// mJoinBGW is already null and ProcessActive is false, so this cancel
						// takes the base path and closes the overlay. The remap check below is
						// skipped.
						CancelCommand.Execute(null);
						return;
					}

					//If either of these were returned due to authentication failure, then show that it can be retried
					if (error.Condition.Condition == ConditionCodes.UserNameInvalid
						|| error.Condition.Condition == ConditionCodes.UserNameNotProvided)
					{
						mForceCredentialPromptAtTryAgain = true;
					}
				}
				else
				{
					FinishCondition = new ConditionInfo(ConditionCodes.UnhandledException, ConditionLocations.ServiceJoinProcessCompleted);

					//This will only happen with a critical error, show the exception details
					ShowFinalDiagnosticsMessage(ConditionCodes.UnhandledException, failureDetails: e.Error.Message);
				}
			}
			else if (e.Cancelled)
			{
				// Reached when the worker marked its run as cancelled, for example after
				// CancelCommandExecute called CancelAsync.
				FinishCondition = new ConditionInfo(ConditionCodes.Cancelled, ConditionLocations.ServiceJoinProcessCompleted);
				ShowFinalDiagnosticsMessage(ConditionCodes.Cancelled);
			}
			else
			{
				FinishCondition = new ConditionInfo(ConditionCodes.Success, ConditionLocations.ServiceJoinProcessCompleted);
				// Setting Successful disables cancel, settings and the diagnostic commands, and
				// enables Finish through their predicates.
				Successful = true;
				ShowFinalDiagnosticsMessage(ConditionCodes.Success);
			}

			// during join we moved it to an external location but didn't update the in memory device object, with this error display we
			// don't bother to continue the reconnect to the service so the device being visible would only be useful to immediately 
			// disconnect it (something not previously possible anyway)
			if (!Successful && RequiresRestartDueToDeviceRemap())
			{
				Log.Write(Log.Type.INFO, "Unsuccessful service join remapped device location, broadcasting fake location updated event to force refresh");
				// The event carries the in-memory location id, which tells listeners to refresh.
				mDeviceInfo.EventManager.GetEvent<LocationUpdateEvent>().Publish(mDeviceInfo.DeviceLocation.Id);
			}

			ProcessActive = false;
		}

		private bool RequiresRestartDueToDeviceRemap()
		{
			// Opens a connection on each unsuccessful completion. It returns true when the
			// service's stored inventory location for this serial number differs from the
			// in-memory device location.
			using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
			{
				conn.Open();
				var serviceDevice = new WcfDeviceGetter(conn, null, null).GetByPrimaryKey(mDeviceInfo.Device.SerialNumber);
				return serviceDevice.InventoryLocationId != mDeviceInfo.DeviceLocation.Id;
			}
		}

		private void ShowFinalDiagnosticsMessage(ConditionCodes conditionCode, ConditionLocations? location = null, string failureDetails = null)
		{
			// When location is omitted it falls back to mCurrentMonitor.Location, so callers that
			// pass no location need a current monitor.
			ConditionInfo conditionInfo = new ConditionInfo(conditionCode, location ?? mCurrentMonitor.Location, failureDetails);
			mCurrentMonitor?.Finish(conditionInfo);

			// Success adds a Complete status entry and any other code adds Failed. The condition
			// then finishes this entry and the overall join monitor as well.
			SetupDiagnosticMonitor(DiagnosticTests.StatusMessage, conditionCode == ConditionCodes.Success ? GUIStrings.Complete : GUIStrings.Failed);
			mCurrentMonitor.ReplaceDetails(conditionInfo.Details);
			mCurrentMonitor.Finish(conditionInfo);


			mOverallMonitor.Finish(conditionInfo);
		}

		private void OnBGWProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			lock (mLockObject)
			{
				// ProgressPercentage works as a step key, not a percentage. A repeated key
				// replaces the current text, and a new key finishes the current monitor as Success
				// and opens a status monitor tagged with that key. For example, reports (5,"A"),
				// (5,"B"), (6,"C") show A and then B on one entry, and C on a new entry.
				if (mCurrentMonitor.SubKey == e.ProgressPercentage)
				{
					mCurrentMonitor.ReplaceDetails((string)e.UserState);
				}
				else
				{
					mCurrentMonitor.Finish(ConditionCodes.Success);

					SetupDiagnosticMonitor(DiagnosticTests.StatusMessage, (string)e.UserState);
					mCurrentMonitor.SubKey = e.ProgressPercentage;
				}
			}
		}

		#region Commands

		protected override ICommand CancelCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
		{
			// Cancel is enabled until the join succeeds and ignores ProcessActive, and
			// CancelCommandExecute then decides what it does. Both overrides always pass true for
			// logging.
			return Info.CommandFactory.Create(x => defaultExecute?.Invoke(), this, x => x.Successful, x => !x, defaultLocation, HandlerType.DisplayOverlay_Background, true);
		}

		protected override ICommand FinishCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
		{
			// Finish is enabled only after a successful join.
			return Info.CommandFactory.Create(x => defaultExecute?.Invoke(), this, x => x.Successful, y => y, defaultLocation, HandlerType.DisplayOverlay_Background, true);
		}

		#endregion

		protected override void OnFinished()
		{
			// Flush the log incase there is a shutdown in the future
			Log.Flush();

			// The device is returned to Normal operating mode before the base finish handling and
			// the callback run.
			Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);

			base.OnFinished();

			// When no attempt set a result, the callback receives Cancelled at
			// AttemptingServiceJoin.
			mCallback?.Invoke(FinishCondition ?? new ConditionInfo(ConditionCodes.Cancelled, ConditionLocations.AttemptingServiceJoin));
		}
	}
}
