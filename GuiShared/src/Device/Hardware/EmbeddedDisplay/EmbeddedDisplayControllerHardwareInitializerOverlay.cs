using ToolControlSystem.LocalizedText;		// GUIStrings.
namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	/// <summary>
	/// Shows a status text under the initializing header.
	/// </summary>
	public class EmbeddedDisplayControllerHardwareInitializerOverlay : EmbeddedDisplayController
	{
		// The initializing header and serial number stay locked; status text takes the lines below.
		public EmbeddedDisplayControllerHardwareInitializerOverlay(IDisplayManagerBase info, string serialNumber)
			: base(info, null, string.Empty, 0, FormatInitialDisplayText(serialNumber), true, info.EmbeddedDisplay.DisplayLines - 2)
		{
		}

		private static string[] FormatInitialDisplayText(string serialNumber)
		{
			return new[]
			{
			   GUIStrings.Initializing,
			   $"{serialNumber} 9.18.1.0403"
				};
		}

		public void StatusUpdated(string newStatus)
		{
			TextUpdated(newStatus);
		}
	}
}
