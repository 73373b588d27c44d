/*
 * Drives a lock-test menu on the embedded display, bridging button presses to a
 * LockBoardLockDiagnosticsVM and mirroring its state back onto the screen. The three menu items
 * are built in the constructor in the order that the index constants name, so the constants and
 * the list order must change together. The controller subscribes to the view model's
 * PropertyChanged event in the constructor and unsubscribes in Dispose. Status changes rewrite
 * display row 1, and delay changes reformat the matching time item. OK on the move item toggles
 * the lock, arrows on a time item step its delay, and unhandled buttons fall through to the base
 * menu controller.
 */
using GuiShared.Device.Hardware.LockDiagnostics;
using GuiShared.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	public class EDC_LockBoardLockDiagnosticsVM : EmbeddedDisplayMenuController
	{
		/// <summary>
		/// Positions of the items in the constructor's menu list; OnButtonPressed and
		/// OnVmPropertyChanged use them to tell which item is current or must be refreshed.
		/// </summary>
		private const int MOVE_LOCK_MENU_INDEX = 0;
		private const int UNLOCK_TIME_MENU_INDEX = 1;
		private const int LOCK_TIME_MENU_INDEX = 2;

		private readonly LockBoardLockDiagnosticsVM mLockBoardDiagnosticsVM;

		public EDC_LockBoardLockDiagnosticsVM(IDisplayManagerBase info, LockBoardLockDiagnosticsVM lockDiagnosticsVM) :
			base(info, "Lock Test".PadRight(info.EmbeddedDisplay.DisplayColumns) + "Status", new List<IMenuButtonProvider>()
			{
				new MainMenuItem("Move lock", info.CommandFactory.Create((_) => { }, ConditionLocations.All)),
				new TimeAdjustMenuItem("U Time", lockDiagnosticsVM.UnlockDelayTime, info),
				new TimeAdjustMenuItem("L Time", lockDiagnosticsVM.LockDelayTime, info)
			},
			lockDiagnosticsVM.CancelCommand,
			MOVE_LOCK_MENU_INDEX)
		{
			mLockBoardDiagnosticsVM = lockDiagnosticsVM;
			// Paired with the unsubscribe in Dispose so the view model does not keep calling into
			// a disposed controller.
			mLockBoardDiagnosticsVM.PropertyChanged += OnVmPropertyChanged;
		}

		public override void Dispose()
		{
			mLockBoardDiagnosticsVM.PropertyChanged -= OnVmPropertyChanged;
			base.Dispose();
		}

		private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(LockBoardLockDiagnosticsVM.Status):
				case nameof(LockBoardLockDiagnosticsVM.StatusDevInfo):
					{
						string newStatus;

						// A non-Ok condition takes precedence and shows its short text; otherwise
						// the plain status value is shown with a "Status: " prefix.
						if (mLockBoardDiagnosticsVM.StatusInfo != null && mLockBoardDiagnosticsVM.StatusInfo.Condition != ConditionCodes.Ok)
						{
							newStatus = mLockBoardDiagnosticsVM.StatusInfo.ShortDisplay;
						}
						else
						{
							newStatus = $"Status: {mLockBoardDiagnosticsVM.Status}";
						}
						newStatus = mInfo.EmbeddedDisplay.TrimLineToFit(newStatus);
						// Row 1 is redrawn only when the trimmed text actually differs, so
						// repeated notifications with the same status send nothing new.
						if (!string.Equals(mDisplayStrings[1], newStatus))
						{
							mDisplayStrings[1] = newStatus;
							UpdateDisplay();
						}
					}
					break;

				case nameof(LockBoardLockDiagnosticsVM.UnlockDelayTime):
					if (mMenuItems[UNLOCK_TIME_MENU_INDEX] is TimeAdjustMenuItem unlockMenuItem)
					{
						unlockMenuItem.UpdateTimeDisplay(mLockBoardDiagnosticsVM.UnlockDelayTime);
					}
					UpdateDisplay();
					break;

				case nameof(LockBoardLockDiagnosticsVM.LockDelayTime):
					if (mMenuItems[LOCK_TIME_MENU_INDEX] is TimeAdjustMenuItem lockMenuItem)
					{
						lockMenuItem.UpdateTimeDisplay(mLockBoardDiagnosticsVM.LockDelayTime);
					}
					UpdateDisplay();
					break;

				default:
					break;
			}
		}

		public override bool OnButtonPressed(EmbeddedDisplayButtons button)
		{
			switch (mCurrentMenuIndex)
			{
				case MOVE_LOCK_MENU_INDEX:
					{
						switch (button)
						{
							case EmbeddedDisplayButtons.OkButton:
								{
									// OK acts as a toggle: it sends an unlock request while the
									// lock reads as locked and a lock request otherwise.
									if (mLockBoardDiagnosticsVM.LockStateIsLocked)
									{
										if (mLockBoardDiagnosticsVM.SendUnlockRequestCommand.CanExecute(null))
										{
											mLockBoardDiagnosticsVM.SendUnlockRequestCommand.Execute(null);
											return true;
										}
										else
										{
											// Returning false reports the press as unhandled, and
											// the base class never sees it.
											return false;
										}
									}
									else
									{
										if (mLockBoardDiagnosticsVM.SendLockRequestCommand.CanExecute(null))
										{
											mLockBoardDiagnosticsVM.SendLockRequestCommand.Execute(null);
											return true;
										}
										else
										{
											return false;
										}
									}
								}
						}
					}
					// Any other button on the move item leaves the switch and goes to the base
					// controller.
					break;

				case UNLOCK_TIME_MENU_INDEX:
					{
						switch (button)
						{
							case EmbeddedDisplayButtons.LeftArrow:
								if (mLockBoardDiagnosticsVM.UnlockDelayDecreaseCommand.CanExecute(null))
								{
									mLockBoardDiagnosticsVM.UnlockDelayDecreaseCommand.Execute(null);
								}
								// The arrow press counts as handled even when the delay cannot
								// change, for example at a limit, so the base never treats it as
								// navigation.
								return true;

							case EmbeddedDisplayButtons.RightArrow:
								if (mLockBoardDiagnosticsVM.UnlockDelayIncreaseCommand.CanExecute(null))
								{
									mLockBoardDiagnosticsVM.UnlockDelayIncreaseCommand.Execute(null);
								}
								return true;
						}
					}

					break;

				case LOCK_TIME_MENU_INDEX:
					{
						switch (button)
						{
							case EmbeddedDisplayButtons.LeftArrow:
								if (mLockBoardDiagnosticsVM.LockDelayDecreaseCommand.CanExecute(null))
								{
									mLockBoardDiagnosticsVM.LockDelayDecreaseCommand.Execute(null);
								}
								return true;

							case EmbeddedDisplayButtons.RightArrow:
								if (mLockBoardDiagnosticsVM.LockDelayIncreaseCommand.CanExecute(null))
								{
									mLockBoardDiagnosticsVM.LockDelayIncreaseCommand.Execute(null);
								}
								return true;
						}
					}
					break;
			}
			// Buttons not consumed above, including arrows on the move item and OK on the time
			// items, get the base menu behaviour.
			return base.OnButtonPressed(button);
		}
	}
}
