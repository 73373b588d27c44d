/*
 * State manager for the keyless entry device that plugs platform parts into the abstract base:
 * hardware interface, auto-logout monitor, permission checker, main menu and locked-state
 * recovery. After hardware init it creates the embedded display controller only when a display
 * exists, passing LogOutCommand, and DeviceSpecificDispose releases it. Login and logout are
 * forwarded to the hardware interface, and its results are adapted to the base callbacks.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.EventAggregator.Events;
using Database;
using GuiShared;
using GuiShared.Device;
using GuiShared.Device.Employees;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.LogoutMonitor;
using GuiShared.ServiceInterface;
using GuiShared.Device.Login;
using GuiShared.ViewModels;
using KeylessEntry.Hardware;
using KeylessEntry.Menus;
using KeylessEntry.ServiceInterface;
using KeylessEntry.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace KeylessEntry
{
	class KeylessEntryStateManager : AbstractDeviceStateManagerBase
	{
		private EmbeddedDisplayControllerKeylessEntry mEmbeddedDisplayController;

		protected override SoundFiles DeviceOpenNagSound { get; } = SoundFiles.WarnerHalfDoorOpenNag;

		public KeylessEntryStateManager(IDeviceInfoBase deviceInfoBase, Action initCompleteCallback, bool isTestMode = false) : base(deviceInfoBase, isTestMode, initCompleteCallback)
		{
			
		}

		/// <summary>
		/// Shown on the display's home screen. It says LOGOUT after a login with a hardware error
		/// or a non-standard login, and LOCK otherwise.
		/// </summary>
		public override string LogOutMessage => mLoggedInWithHardwareError || IsNonStandardLogIn ? "PRESS X TO LOGOUT" : "PRESS X TO LOCK";

		protected override IMainHwInterface CreateHwInterface(IDeviceInfoBase deviceInfo, bool isTestMode)
		{
			// The emulator hardware config (set by the emulator serial numbers) runs the simulator
			// in place of the lock board.
			bool isEmulator = deviceInfo.DeviceParameters.HardwareConfig == DeviceHardwareTypes.KeylessEntryEmulator;

			return new KeylessEntryHardware(deviceInfo, isEmulator, isTestMode);
		}
		
		/// <summary>
		/// Disposing the controller stops its refresh timer and releases display control. Nulling
		/// it makes repeated calls harmless.
		/// </summary>
		protected override void DeviceSpecificDispose()
		{
			if (mEmbeddedDisplayController != null)
			{
				mEmbeddedDisplayController.Dispose();
				mEmbeddedDisplayController = null;
			}
		}

		protected override void MenuCommandExecute(object callback)
		{
			// If the callback is not an Action, del is null and the menu is launched without a
			// finish callback.
			var del = callback as Action;
			new MainMenuKeylessEntryVM(mDeviceInfoBase, mDeviceInfoBase?.HardwareLayerBase?.HardwareInterface?.SystemChangesMenuProvider, del).Launch();
		}

		protected override StateManagerStates OnInitHardwareResultSpecific(ConditionInfo result)
		{
			//only enable embedded display when actually used to avoid using the analog input (causes bootloops)
			if (mDeviceInfoBase.EmbeddedDisplay != null)
			{
				mEmbeddedDisplayController = new EmbeddedDisplayControllerKeylessEntry(mDeviceInfoBase, LogOutCommand);
			}

			// Returns Available whatever the init result was.
			return StateManagerStates.Available;
		}

		protected override AutoLogoutMonitor CreateAutoLogOutMonitor()
		{
			return new KeylessEntryAutoLogoutMonitor(mDeviceInfoBase);
		}

		protected override void PlatformSpecificInitChecks()
		{
			
		}

		protected override void StartLogInProcess(WcfEmployee logInEmployee, Action<LogInCompleteData> callback)
		{
			// Pairs the hardware result with the employee being logged in.
			HardwareInterface.LogIn(r => callback?.Invoke(new LogInCompleteData { Employee = logInEmployee, Result = r }));
		}

		protected override void StartLogOutProcess(Action<ConditionCodes, StateManagerStates, DateTime> callback)
		{
			// The second hardware callback argument is ignored. Logout always reports Available,
			// stamped with the current UTC time.
			HardwareInterface.LogOut(false, mLoggedInWithHardwareError, null, (r, _) => callback?.Invoke(r, StateManagerStates.Available, DateTime.UtcNow));
		}

		public override void HandleInitializeError(ConditionInfo result, List<ConditionInfo> additionalConditions, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
		{
			base.HandleInitializeError(result, additionalConditions, isLogInAttempt, resultCallback);
		}

		protected override AbstractLogInPermissionChecker CreateLogInPermissionChecker(IDeviceInfoBase info)
		{
			return new LogInPermissionCheckerKeylessEntry(info);
		}

		protected override bool SupportsLoggedInUserImmediateChange => true;

		protected override void HandleSpontaneousLockDeviceSpecific(Action<ConditionCodes> callback)
		{
			// The cast relies on CreateHwInterface having produced a KeylessEntryHardware.
			new KeylessEntryLockedRecoveryHelper(mDeviceInfoBase, callback).ChangeState((KeylessEntryHardware)HardwareInterface);
		}

		protected override bool ProcessSpontaneousLockEvents => true;
	}
}
