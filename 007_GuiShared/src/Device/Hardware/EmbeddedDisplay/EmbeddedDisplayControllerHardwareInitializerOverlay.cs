using ToolControlSystem.LocalizedText;		// GUIStrings.
namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
	/// <summary>
	/// Shows a status text under the initializing header.
	/// </summary>
	public class EmbeddedDisplayControllerHardwareInitializerOverlay : EmbeddedDisplayController
	{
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
