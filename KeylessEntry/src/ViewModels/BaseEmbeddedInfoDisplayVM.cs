/*
 * Shows a titled message as an overlay and, when the device has an embedded display, mirrors it
 * there: Activate builds lines from the stored title and text, passes them to an
 * EmbeddedDisplayController bound to CancelCommand, then runs the base activation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DynamicData;

using GuiShared;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;

using ToolControlSystem.LocalizedText;

namespace KeylessEntry.ViewModels;


public class BaseEmbeddedInfoDisplayVM : MessageOverlayVM
{
	/// <summary>
	/// The overlay gets title and text joined by a newline; the callback is wrapped to receive
	/// null.
	/// </summary>
	public BaseEmbeddedInfoDisplayVM(string title, string infoText, IDeviceInfoBase info, Action<object> finishedCallback = null)
		: base($"{title}{Environment.NewLine}{infoText}", info, () => finishedCallback?.Invoke(null), 0, false, false)
	{
		mTitle = title;
		mInfoText = infoText;
	}


	public override void Activate()
	{
		if (Info is IDeviceInfoBase deviceInfo && deviceInfo.EmbeddedDisplay is not null)
		{
			var displayText = mInfoText;
			// Blank text shows a placeholder, not only the title.
			if (string.IsNullOrWhiteSpace(displayText))
			{
				displayText = GUIStrings.None;
			}

			var displayLines = new List<string> { deviceInfo.EmbeddedDisplay.TrimLineToFit(mTitle) };
			displayLines.AddRange(GetInfoLines(displayText.Split('\n')));

			mEmbeddedDisplay = new EmbeddedDisplayController(
				deviceInfo,
				CancelCommand,
				string.Empty, 1,
				displayLines.ToArray()
			);
		}

		base.Activate();
	}

	protected virtual IEnumerable<string> GetInfoLines(IEnumerable<string> infoLines)
	{
		// With 20 columns, star rows and wrapped text get 18.
		int numDisplayColumns = Info.EmbeddedDisplay.DisplayColumns - 2; // Subtract two for the indent.
		return infoLines.Where(line => !string.IsNullOrWhiteSpace(line))                               // Skip empty lines.
						.SelectMany(l =>
						{
							var lines = new List<string> { new('*', numDisplayColumns) };   // Add a line of "*" above the text to indicate an indent.
							// Trim also removes a carriage return left by splitting on '\n'.
							lines.Add(EmbeddedDisplayController.SpaceSplit(l.Trim(), numDisplayColumns));
							return lines;
						});
	}


	private readonly string mTitle;
	private readonly string mInfoText;
}
