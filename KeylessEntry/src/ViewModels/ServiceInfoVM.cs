/*
 * Overlay showing the service connection details. The base message is the ServiceConnection label
 * plus the details, or None when they are null. On Activate, with an embedded display, it builds
 * pre-split lines: a trimmed ServiceHost header first, then each details line chopped into pieces
 * two columns narrower than the display.
 */
using System;
using Common;
using GuiShared;
using GuiShared.ViewModels;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry.ViewModels;

internal class ServiceInfoVM : MessageOverlayVM
{
    private readonly IDeviceInfoBase mDeviceInfoBase;

    public ServiceInfoVM(IDeviceInfoBase info)
        :base(GUIStrings.ServiceConnection + "\n" + (info.DeviceParameters?.ServiceConnectionParams?.DisplayDetails ?? GUIStrings.None), info)
    {
        mDeviceInfoBase = info;
    }

    public override void Activate()
    {
        if (mDeviceInfoBase.EmbeddedDisplay != null)
        {
            var details = mDeviceInfoBase.DeviceParameters?.ServiceConnectionParams?.DisplayDetails;
            // Whitespace-only details also become None here, while the constructor replaces only
            // null.
            if (string.IsNullOrWhiteSpace(details))
            {
                details = GUIStrings.None;
            }

            var lines = details.Split(Environment.NewLine);
            var allLines = new System.Collections.Generic.List<string>()
            {
                mDeviceInfoBase.EmbeddedDisplay.TrimLineToFit(GUIStrings.ServiceHost)
            };

            // Example: a 20-column display gives 18, so a 40-character line becomes pieces of 18,
            // 18 and 4 characters.
            var columns = mDeviceInfoBase.EmbeddedDisplay.DisplayColumns - 2;
            foreach (var line in lines)
            {
                var index = 0;
                while (index < line.Length)
                {
                    // Math.Min keeps the last piece within the line's remaining length.
                    allLines.Add(line.Substring(index, Math.Min(line.Length - index, columns)));
                    index += columns;
                }
            }
            // The header is the first array entry, and one line is passed as locked.
            mEmbeddedDisplay = new GuiShared.Device.Hardware.EmbeddedDisplay.EmbeddedDisplayController(mDeviceInfoBase, CancelCommand, string.Empty, lockedDisplayLines: 1, preFormattedText: allLines.ToArray());
        }

        base.Activate();
    }
}
