/*
 * Localized choice of work order entry screen: a scan progress bar or a touch screen keypad.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum WorkOrderUiOptions
    {
        ScanProgressBar,
        TouchScreen10Key,
        TouchScreenFull
    }
}
