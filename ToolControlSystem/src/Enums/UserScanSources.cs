using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum UserScanSources
    {
        ExternalReader,
        InternalReader,
        MagStripeReader,
        NFC_SCAN,
        OnScreenKeypad,
        VirtualKeyboardBarcode,
        // The badge reader's own names and the simulator's badge for the two readers.
        PRIMARY_SCANNER = InternalReader,
        SECONDARY_SCANNER = ExternalReader,
        Employee = InternalReader
    }
}
