/*
 * Drives a small text display as three screens cycled left and right: home, main menu and about.
 * The constructor does all setup only when the device has a display: it registers for control,
 * fills the fixed lines, shows screen 0, subscribes to employee changes and starts a periodic
 * refresh. Back and Forward run the current screen's exit action, move mHorizontalIndex with
 * wraparound, then run the new screen's enter action. The home-screen lines are shared by the
 * constructor, the employee event and the timer. Button handling and the menu-finished callback
 * take mNavigationLock.
 */
using System;
using System.Collections.Generic;
using GuiShared;
using GuiShared.Device;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Events;
using ToolControlSystem.Enums;
using Common;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using ToolControlSystem.Wcf;
using Common.Timers;
using PeriodicTimer = Common.Timers.PeriodicTimer; // System.Threading has a PeriodicTimer on .NET 6+
using System.Windows.Input;
using Common.EventAggregator.Events;
using KeylessEntry.Menus;

namespace KeylessEntry
{
	class EmbeddedDisplayControllerKeylessEntry : IEmbeddedDisplayController, IDisposable
	{
		private readonly ICommand mDeviceLogOutCommand;
		/// <summary>
		/// Enter and exit actions are parallel lists indexed by mHorizontalIndex, so both must keep
		/// the same length and order.
		/// </summary>
		private readonly List<Action> mEnterActions;
		private readonly List<Action> mExitActions;
		private PeriodicTimer mRefreshTimer;
		private readonly IDeviceInfoBase mInfo;
		private EmbeddedDisplayManager.Registration mDisplayRegistration;
		private MainMenuKeylessEntryVM mMainMenu;
		private readonly string[] mHomeStrings;
		private readonly string[] mAboutStrings;
		/// <summary>
		/// Screen index: 0 is home, 1 is the menu, 2 is about, following the order of
		/// mEnterActions.
		/// </summary>
		private int mHorizontalIndex = 0;
		private readonly object mNavigationLock = new object();

		internal EmbeddedDisplayControllerKeylessEntry(IDeviceInfoBase info, ICommand deviceLogOutCommand)
		{
			mInfo = info;
			mDeviceLogOutCommand = deviceLogOutCommand;
			mEnterActions = new List<Action>
			{
				UpdateDisplayHomeScreen,
				UpdateDisplayMenu,
				UpdateDisplayAboutScreen
			};
			// Only the menu screen needs teardown when the user leaves it. The other entries are
			// no-ops that keep the lists aligned.
			mExitActions = new List<Action>
			{
				() => { },
				CloseMenu,
				() => { },
			};
			// Without a display, nothing is registered and the string arrays stay null.
			// OnButtonPressed then returns false for every button.
			if (info.EmbeddedDisplay != null)
			{
				mDisplayRegistration = info.EmbeddedDisplay.RegisterForControl(this);

				// The arrays are sized to the display, but indices 0 to 3 are written, so the
				// display needs at least four lines.
				mHomeStrings = new string[info.EmbeddedDisplay.DisplayLines];
				mAboutStrings = new string[info.EmbeddedDisplay.DisplayLines];

				BuildBaseDisplayHomeScreen();
				BuildBaseDisplayAboutScreen();

				// The index starts at 0, so the home screen is drawn first.
				mEnterActions[mHorizontalIndex]?.Invoke();

				mInfo.EventManager!.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdated, ThreadOption.BackgroundThread, true);
				// The interval is 2*60*1000 = 120000. Each tick redraws the home screen, which
				// picks up a fresh battery percentage.
				mRefreshTimer = new PeriodicTimer(OnRefreshTimerExpired, 2 * 60 * 1000);
				mRefreshTimer.Start();
			}
		}

		/// <summary>
		/// Fields are nulled after release, so a second Dispose does nothing. After this,
		/// UpdateDisplay sends nothing because the registration is null.
		/// </summary>
		public void Dispose()
		{
			if (mRefreshTimer != null)
			{
				mRefreshTimer.Stop();
				mRefreshTimer.Dispose();
				mRefreshTimer = null;
			}

			if (mDisplayRegistration != null)
			{
				mDisplayRegistration.Dispose();
				mDisplayRegistration = null;
			}
		}

		public void ChildClosing()
		{
		}

		public bool OverridesButtonPress => true;

		/// <summary>
		/// The employee argument is not used; the name and login state are read from mInfo instead.
		/// </summary>
		private void OnCurrentEmployeeUpdated(WcfEmployee employee)
		{
			// Sticky spot, display is not used for anything
			mHomeStrings[2] = mInfo.EmbeddedDisplay.TrimLineToFit(mInfo.CurrentEmployee?.DisplayName ?? "LOCKED");
			
			mHomeStrings[3] = mInfo.IsEmployeeLoggedIn ?
				mInfo.EmbeddedDisplay.TrimLineToFit(mInfo.HardwareLayerBase.LogOutMessage) : //e.g. "PRESS X TO LOCK"
				mInfo.EmbeddedDisplay.TrimLineToFit("SCAN BADGE TO OPEN");							   

			// If another screen is showing, only the strings change, and they appear the next time
			// home is entered.
			if (mHorizontalIndex == 0)
				UpdateDisplayHomeScreen();
		}

		private void BuildBaseDisplayHomeScreen()
		{
			mHomeStrings[1] = mInfo.EmbeddedDisplay.TrimLineToFit(mInfo.DeviceLocation?.DisplayName ?? "SETUP REQUIRED"); //middle line: can be setup required, or the station name!
			mHomeStrings[2] = mInfo.EmbeddedDisplay.TrimLineToFit(mInfo.CurrentEmployee?.DisplayName ?? "LOCKED"); //sticky spot, not really used for anything, not important
			mHomeStrings[3] = mInfo.EmbeddedDisplay.TrimLineToFit("SCAN BADGE TO OPEN"); //bottom line!
		}

		private void UpdateHomeScreenTopLine()
		{
			string top;
			// A battery percentage appears only when the hardware layer is an
			// AbstractDeviceStateManagerBase with a monitor status. Otherwise the top line is just
			// "HOME".
			var stateManager = mInfo.HardwareLayerBase as AbstractDeviceStateManagerBase;

			var mon = stateManager?.BatteryMonitor;
			if (mon?.Status != null)
			{
				// The percentage is truncated to an int. For example, 87 gives "87%   HOME", and
				// the arrows go to TrimLineToFit as a second part.
				int pct = (int)BatteryStatusMonitor.CalculateRemainingBatteryPercentage(mon.Status);
				top =
					pct + 
					"%   " +
					"HOME"; 
			}
			else top = "HOME";


			//https://www.compart.com/en/unicode/block/U+2190 - visual aids copy/paste
			string arrows = " " +
			                mInfo.EmbeddedDisplay.LeftArrow +
			                mInfo.EmbeddedDisplay.RightArrow;

			mHomeStrings[0] = mInfo.EmbeddedDisplay.TrimLineToFit(top, arrows);
		}

		private void BuildBaseDisplayAboutScreen()
		{
			mAboutStrings[0] = mInfo.EmbeddedDisplay.TrimLineToFit("ABOUT", $"{mInfo.EmbeddedDisplay.LeftArrow}{mInfo.EmbeddedDisplay.RightArrow}");
			mAboutStrings[1] = mInfo.EmbeddedDisplay.TrimLineToFit("SN " + (mInfo.Device?.SerialNumber ?? "NONE"));
			mAboutStrings[2] = mInfo.EmbeddedDisplay.TrimLineToFit("SW 9.18.1.0403");
		}

		/// <summary>
		/// When the registration exists but is inactive, the request is still sent after logging. A
		/// null registration sends nothing.
		/// </summary>
		private void UpdateDisplay(string[] strings)
		{
			if (mDisplayRegistration != null && !mDisplayRegistration.IsActive)
				Log.Write("debug trap: UpdateDisplay request was denied");

			mDisplayRegistration?.SetTextRequest(strings);
		}

		private void UpdateDisplayHomeScreen()
		{
			UpdateHomeScreenTopLine();

			UpdateDisplay(this.mHomeStrings);
		}

		private void UpdateDisplayAboutScreen()
		{
			// The time line has minute resolution and is refreshed only when the about screen is
			// entered.
			mAboutStrings[3] = mInfo.EmbeddedDisplay.TrimLineToFit(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm") + " UTC");

			UpdateDisplay(this.mAboutStrings);
		}

		/// <summary>
		/// A new menu view model is built on each entry. Its finish callback is
		/// OnMainMenuFinishedCallback.
		/// </summary>
		private void UpdateDisplayMenu()
		{
			mMainMenu = new MainMenuKeylessEntryVM(mInfo, mInfo?.HardwareLayerBase?.HardwareInterface?.SystemChangesMenuProvider, OnMainMenuFinishedCallback, this);
			mMainMenu.Launch();
		}

		/// <summary>
		/// When the menu finishes by itself, this returns to home. The null check makes it a no-op
		/// after CloseMenu has already cleared mMainMenu, so the index the button chose is kept.
		/// </summary>
		private void OnMainMenuFinishedCallback()
		{
			lock (mNavigationLock)
			{
				if (mMainMenu != null)
				{
					mMainMenu = null;
					mHorizontalIndex = 0;
					UpdateDisplayHomeScreen();
				}
			}
		}

		/// <summary>
		/// Closes the menu, if it is open
		/// </summary>
		private void CloseMenu()
		{
			if (mMainMenu != null)
			{
				// The field is cleared before HardCancel so that the finish callback sees null and
				// does not reset the index to home.
				var menuToClose = mMainMenu;
				mMainMenu = null;
				menuToClose?.HardCancel(OverlayFinishTypes.DeviceShutDown);

				//menu will call OnMainMenuFinishedCallback once closed
			}

		}

		/// <summary>
		/// Returns true when the button was handled. It returns false when there is no registration
		/// or for any other button.
		/// </summary>
		public bool OnButtonPressed(EmbeddedDisplayButtons button)
		{
			lock (mNavigationLock)
			{
				bool returnValue = false;
				if (mDisplayRegistration != null)
				{
					switch (button)
					{
						case EmbeddedDisplayButtons.Back:
							mExitActions[mHorizontalIndex]?.Invoke();
							
							// Back wraps from 0 to the last screen: 0 goes to 2.
							--mHorizontalIndex;
							if (mHorizontalIndex < 0)
								mHorizontalIndex = mEnterActions.Count - 1;
							
							mEnterActions[mHorizontalIndex]?.Invoke();

							returnValue = true;
							break;
						case EmbeddedDisplayButtons.Forward:
							mExitActions[mHorizontalIndex]?.Invoke();

							// Forward wraps past the last screen: 2 goes to 0.
							++mHorizontalIndex;
							if (mHorizontalIndex > mEnterActions.Count - 1)
								mHorizontalIndex = 0;

							mEnterActions[mHorizontalIndex]?.Invoke();

							returnValue = true;
							break;
						// On any screen but home, LogOut only returns to home. On home it runs the
						// logout command with a null parameter.
						case EmbeddedDisplayButtons.LogOut:
							if (mHorizontalIndex != 0)
							{
								mExitActions[mHorizontalIndex]?.Invoke();

								mHorizontalIndex = 0;

								mEnterActions[mHorizontalIndex]?.Invoke();
							}
							else mDeviceLogOutCommand?.Execute(null);

							returnValue = true;
							break;
					}
				}

				return returnValue;
			}
		}

		/// <summary>
		/// Refreshes only while home is shown, so the menu and about screens are not overwritten.
		/// </summary>
		private void OnRefreshTimerExpired()
		{
			if (mHorizontalIndex == 0)
				UpdateDisplayHomeScreen();
		}
	}
}
