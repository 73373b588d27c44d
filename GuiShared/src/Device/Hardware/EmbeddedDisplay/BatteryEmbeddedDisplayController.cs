/*
 * Renders the selected battery's status as fixed-width text lines on the embedded display and lets
 * the arrow buttons switch between two battery slots. The controller subscribes to the battery
 * monitor's change notifications in its constructor and unsubscribes in Dispose. It redraws
 * whenever the monitor reports a new SelectedBattery. Button presses only change the monitor's
 * selected index, and the display is redrawn only when the monitor reports that change.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Input;
using GuiShared.Device.Hardware.BatteryStatus;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    class BatteryEmbeddedDisplayController : EmbeddedDisplayController
    {
        private readonly BatteryStatusMonitor mBatteryStatusMonitor;
        /// <summary>
        /// Composite format with a negative alignment, so each entry is left-aligned and padded to
        /// a fixed width.
        /// </summary>
        private readonly string mLineFormatString;

        public BatteryEmbeddedDisplayController(BatteryStatusMonitor batteryMonitor, IDisplayManagerBase info, ICommand closeOverlayCommand)
            : base(info, closeOverlayCommand, string.Empty, DisplayLines.OnlyOnLine3, null, false, 10, true)
        {
            mBatteryStatusMonitor = batteryMonitor;
            if (mBatteryStatusMonitor != null)
                mBatteryStatusMonitor.PropertyChanged += OnBatteryStatusMonitorPropertyChanged;

            // The width is two less than the display width: 16 columns gives "{0, -14}", so
            // "Batteries" gets 5 trailing spaces. string.Format pads but never truncates, so
            // longer text keeps its full length.
            mLineFormatString = $"{{0, -{info.EmbeddedDisplay.DisplayColumns - 2}}}";

            // Draws once straight away so the display has content before any change notification
            // arrives.
            BatteryUpdated();
        }

        public override void Dispose()
        {
            if (mBatteryStatusMonitor != null)
                mBatteryStatusMonitor.PropertyChanged -= OnBatteryStatusMonitorPropertyChanged;

            base.Dispose();
        }

        private void OnBatteryStatusMonitorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other monitor properties are ignored; only a change of selection triggers a redraw.
            if (String.Equals(e.PropertyName, nameof(BatteryStatusMonitor.SelectedBattery)))
            {
                BatteryUpdated();
            }
        }

        public override bool OnButtonPressed(EmbeddedDisplayButtons button)
        {
            // Both arrows do the same thing, because SelectNextBattery only alternates between
            // indexes 0 and 1.
            if (button == EmbeddedDisplayButtons.LeftArrow)
            {
                SelectNextBattery();
                return true;
            }
            if (button == EmbeddedDisplayButtons.RightArrow)
            {
                SelectNextBattery();
                return true;
            }
            return base.OnButtonPressed(button);
        }

        private void BatteryUpdated()
        {
            // Covers both a missing monitor and no selected battery yet, showing a two-line
            // waiting message instead.
            if (mBatteryStatusMonitor?.SelectedBattery == null)
            {
                TextUpdated(FormatLine("Batteries") + FormatLine("Please wait"), false);
                return;
            }

            BatteryDisplay battery = mBatteryStatusMonitor.SelectedBattery;
            if (battery != null)
            {
                StringBuilder sb = new StringBuilder(FormatLine($"Batt {battery.Slot}  ◀▶"));
                // This state gets fixed abbreviated text; every other state is shown by its enum
                // name.
                if (battery.BatteryState == ToolControlSystem.Enums.BatteryState.PowerFaultDisconnected)
                    sb.Append(FormatLine("PW FAULT-DISCON"));
                else
                    sb.Append(FormatLine(battery.BatteryState.ToString()));
                // At most one error is shown, checked in priority order: failed, charge, data,
                // then safety. The safety case takes two lines.
                if (battery.HasFailedError)
                    sb.Append(FormatLine("FAILED 126-1443"));
                else if (battery.HasChargeError)
                    sb.Append(FormatLine("CHG ERR 125-1443"));
                else if (battery.HasDataError)
                    sb.Append(FormatLine("DAT ERR 124-1443"));
                else if (battery.HasSafetyError)
                {
                    sb.Append(FormatLine("NEEDS CHARGE"));
                    sb.Append(FormatLine("134-1443"));
                }

                string pgText = mBatteryStatusMonitor.Status.PowerNotGoodText;
                if (!string.IsNullOrEmpty(pgText))
                {
                    sb.Append(FormatLine(pgText));
                }

                if (battery.BatteryIsPresent)
                {
                    // Widths 3, 4 and 4 right-align the numbers: 85, 1200 and 1500 give " 85%
                    // 1200/1500".
                    sb.Append(FormatLine($"{battery.ChargePercentage,3}% {battery.ChargeLevel,4}/{battery.ChargeCapacity,4}"));
                    // Manufacturing date as eight digits, followed by the serial number from its
                    // ninth character on, or "???" when there is no serial number.
                    sb.Append(FormatLine(battery.ManufacturingDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + (battery.SerialNumber?.Substring(8) ?? "???")));
                    sb.Append(FormatLine(battery.TemperatureDisplay));
                }

                // DateTime.MinValue marks a battery that has never reported and is shown as "No
                // data".
                if (battery.LastUpdatedTime == DateTime.MinValue)
                    sb.Append(FormatLine("No data"));
                else
                {
                    sb.Append(FormatLine("@ " + battery.LastUpdatedTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)));
                    sb.Append(FormatLine("  " + battery.LastUpdatedTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC"));
                }

                TextUpdated(sb.ToString(), false);
            }
        }

        private void SelectNextBattery()
        {
            if (mBatteryStatusMonitor != null)
            {
                // Any index other than 0 moves to 0, so repeated presses alternate between slots 0
                // and 1.
                if (mBatteryStatusMonitor.SelectedBatteryIndex == 0)
                    mBatteryStatusMonitor.SelectedBatteryIndex = 1;
                else
                    mBatteryStatusMonitor.SelectedBatteryIndex = 0;
            }
        }

        private string FormatLine(string line)
        {
            return string.Format(mLineFormatString, line);
        }
    }
}
