using System.Windows.Input;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	// Class created for quick temporary controller to open a ExecuteCommand overlay.
	// Shows X to cancel based on mCloseOverlayCommmand, 
	// and buttonPressed will trigger based on mExecuteCommand.

	internal class EDC_ClosePlusExecuteCommand : EmbeddedDisplayController
	{
		/// <summary>
		/// Only the OK button is taken over; cancel and scrolling fall through to the base
		/// controller.
		/// </summary>
		private readonly ICommand mExecuteCommand;

		public EDC_ClosePlusExecuteCommand(IDisplayManagerBase info, ICommand closeOverlayCommand, ICommand executeCommand, string displayText) :
			base(info, closeOverlayCommand, displayText, 2) 
		{
			mExecuteCommand = executeCommand;
		}

		public override bool OnButtonPressed(EmbeddedDisplayButtons button)
		{
			if (button == EmbeddedDisplayButtons.OkButton)
			{
				if (mExecuteCommand?.CanExecute(null) ?? false)
				{
					mExecuteCommand.Execute(null);
				}
				// OK counts as handled even when the command is missing or cannot execute, so it
				// never reaches the base.
				return true;
			}
			return base.OnButtonPressed(button);
		}
	}
}
