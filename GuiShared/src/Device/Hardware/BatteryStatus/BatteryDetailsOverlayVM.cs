/*
 * Shows battery details in an overlay and adds embedded-display handling, a guarded cancel and a
 * choice of QR content to the standard device overlay. The display controller exists only while
 * the overlay is open and an embedded display is attached. Cancelling during battery replace mode
 * goes through a yes/no dialog whose answer decides whether replace mode is ended first. The QR
 * dialog's answer picks which text GetQrString returns.
 */
using Common;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared.Device.Hardware.BatteryStatus
{
	public class BatteryDetailsOverlayVM : AbstractStandardDeviceOverlayBaseVM
	{
		public BatteryDetailsOverlayVM(BatteryStatusMonitor statusMonitor, IDisplayManagerBase info)
			:base(GUIStrings.BatteryDetails, info)
		{
			StatusMonitor = statusMonitor;
			if (Info.EmbeddedDisplay != null)
			{
				// The controller receives the overlay's own CancelCommand rather than a separate
				// action.
				mDisplayController = new BatteryEmbeddedDisplayController(statusMonitor, info, CancelCommand);
			}
		}
		private BatteryEmbeddedDisplayController mDisplayController = null;
		private bool mShowSummaryForQrString = true;

		protected override void OnFinished()
		{
			if (mDisplayController != null)
			{
				mDisplayController.Dispose();
				mDisplayController = null;
			}
			base.OnFinished();
		}

		public BatteryStatusMonitor StatusMonitor { get; }

		protected override void CancelCommandExecute()
		{
			if (StatusMonitor.IsEjectMode)
			{
				Log.Write("Still in battery replace mode, asking user to end replace mode (yes) or abort cancel (no)");
				new DialogOverlayVM(GUIStrings.BatteryReplaceModeActiveWarning, Info, OnChangeSwapModeResponse,
					$"{GUIStrings.Cancel}: {GUIStrings.BatteryReplaceMode}", GUIStrings.Back).Launch();
			}
			else
			{
				base.CancelCommandExecute();
			}
		}
		
		private void OnChangeSwapModeResponse(bool sendLeaveSwapMode)
		{
			Log.Write($"User response {sendLeaveSwapMode}");
			// A "no" answer leaves the overlay open and replace mode active.
			if (sendLeaveSwapMode)
			{
				// The mode is checked again because it may have changed while the dialog was open.
				// No command is sent while an eject command is still executing, but the overlay
				// still closes.
				if (StatusMonitor.IsEjectMode && (StatusMonitor.EjectCommandExecuting == false))
				{
					StatusMonitor.SetBatteryEjectModeCommand.Execute(null); // end swap mode
				}
				base.CancelCommandExecute();
			}
		}
		
		protected override void QrCommandExecute()
		{
			new DialogOverlayVM(GUIStrings.SelectOptionPrompt, Info, OnQrOptionSelected,
				$"{GUIStrings.Summary}",
				$"{GUIStrings.BatteryDetails}\n{GUIStrings.SelectedItems}", 10).Launch();
		}

		private void OnQrOptionSelected(bool isSummarySelected)
		{
			mShowSummaryForQrString = isSummarySelected;
			base.QrCommandExecute();
		}

		protected override string GetQrString()
		{
			if (StatusMonitor != null)
			{
				if (mShowSummaryForQrString)
				{
					return StatusMonitor.Status?.LogInfoShort() ?? "null";
				}
				else
				{
					return StatusMonitor.SelectedBattery?.LogInfo() ?? "null";
				}
			}
			else
			{
				return "null";
			}
		}
	}
}
