using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum UserScanSources
    {
        Employee,
        ExternalReader,
        InternalReader,
        MagStripeReader,
        NFC_SCAN,
        OnScreenKeypad,
        PRIMARY_SCANNER,
        SECONDARY_SCANNER,
        VirtualKeyboardBarcode
    }
}
