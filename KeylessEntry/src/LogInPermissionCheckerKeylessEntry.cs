#region includes
using System.Reflection;
using Common;
using Database;
using GuiShared;
using GuiShared.Device.Employees;
using GuiShared.Device.Login;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using static GuiShared.Device.Login.LogInPermissionCheckerDb;
using Common.EventAggregator.Events;
using GuiShared.Events;
using ToolControlSystem.LocalizedEnums;
#endregion

namespace KeylessEntry
{
	//
	// Summary:
	//     Logic that checks if a badge has the required profiles for access. Order of profile
	//     check (first match found wins): profile requirement not needed (station set to bypass
	//     profile checking), location profiles (profiles grantable by the device's location),
	//     standard profiles (profiles grantable by the blanket station)
	internal class LogInPermissionCheckerKeylessEntry : LogInPermissionCheckerDb
	{
		private MessageOverlayVM mMessageOverlay;
		public LogInPermissionCheckerKeylessEntry(IDeviceInfoBase info, LogInScanRouteRequest initialBlockingRequest = null, bool blockAccessWhenLockedDown = false) : base(info, initialBlockingRequest, blockAccessWhenLockedDown)
		{

		}

		protected override void OnUserAccessDenied(WcfEmployee employee, UserScanData request)
		{
			// Calls the base method first so its handling runs before the buzzer and overlay.
			base.OnUserAccessDenied(employee, request);
			mInfo.EventManager.GetEvent<BuzzerRequestEvent>().Publish(BuzzerRequestEvent.BuzzerParameter.AccessDenied);

			// When no one is logged in, the denial is also shown on screen; when someone is logged
			// in, only the buzzer sounds.
			if (!mInfo.IsEmployeeLoggedIn) // static badge
			{
				// The overlay clears its own field on close, so repeated denials during those 3
				// units show only one message.
				if(mMessageOverlay == null) //only trigger if not already doing so
				{
					mMessageOverlay = new MessageOverlayVM(EnumStrings.SoundFiles_AccessDenied, mInfo, () => mMessageOverlay = null, 3);
					mMessageOverlay.Launch();
				}
			}
		}
	}
}
