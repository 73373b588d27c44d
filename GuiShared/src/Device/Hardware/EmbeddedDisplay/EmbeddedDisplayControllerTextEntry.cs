/*
 * Shows a text-entry overlay: a locked title of at least one line over at least six wrapped lines
 * that always scroll to show the newest text. OK runs the finish command only when it can execute
 * and otherwise reports the press as unhandled. Other buttons use the base scrolling and cancel
 * behaviour.
 */
using System.Windows.Input;
using System.Timers;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	public class EmbeddedDisplayControllerTextEntry : EmbeddedDisplayController
	{
		private readonly ICommand mFinishOverlayCommand;

		public EmbeddedDisplayControllerTextEntry(IDisplayManagerBase info,
			ICommand closeOverlayCommand, ICommand finishOverlayCommand,
			string title, string startingText) :
			base(info, closeOverlayCommand, title, startingText, 1, 6)
		{
			mFinishOverlayCommand = finishOverlayCommand;
		}

		public void UpdateDisplayedText(string displayedText)
		{
			// Auto-scrolling keeps the end of the entered text on screen as it grows.
			TextUpdated(displayedText, true);
		}

		public override bool OnButtonPressed(EmbeddedDisplayButtons button)
		{
			//Process finish button
			if (button == EmbeddedDisplayButtons.OkButton)
			{
				if (mFinishOverlayCommand != null && mFinishOverlayCommand.CanExecute(null))
				{
					mFinishOverlayCommand.Execute(null);
					return true;
				}
				return false;
			}
			return base.OnButtonPressed(button);
		}
	}
}
