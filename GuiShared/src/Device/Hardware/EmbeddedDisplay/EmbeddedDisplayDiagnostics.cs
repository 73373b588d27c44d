/*
 * Drives a diagnostic test screen: a locked title above three text lines that change from the
 * start prompt to a running message to the test result. OK always calls the start callback, which
 * also serves as retry. TestStarted and TestFinished overwrite the lines directly and then redraw.
 */
using ToolControlSystem;
using System;
using System.Windows.Input;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	public class EmbeddedDisplayDiagnostics : EmbeddedDisplayController
	{
		private readonly Action mStartTestCallback;

		public EmbeddedDisplayDiagnostics(IDisplayManagerBase info,
			ICommand closeOverlayCommand, Action startTestCallback,
			string title) :
			base(info, closeOverlayCommand, title, "Press to start", 1, 3)
		{
			mStartTestCallback = startTestCallback;
		}

		public void TestStarted()
		{
			// Indexes 1 to 3 are the body lines directly below a title that fits on one line.
			mTextLines[1] = string.Empty;
			mTextLines[2] = "Test running...";
			mTextLines[3] = string.Empty;
			UpdateDisplayedText();
		}


		public void TestFinished(ConditionInfo result)
		{
			// The condition and location are shown as their numeric values joined by a dash.
			mTextLines[1] = $"{(int)result.Condition}-{(int)result.Location}";
			mTextLines[2] = result.Condition.ToString();
			mTextLines[3] = "Press to retry";
			UpdateDisplayedText();
		}

		public override bool OnButtonPressed(EmbeddedDisplayButtons button)
		{
			if (button == EmbeddedDisplayButtons.OkButton)
			{
				mStartTestCallback?.Invoke();
				return true;
			}
			return base.OnButtonPressed(button);
		}
	}
}
