/*
 * User scan sources as displayed; ExternalLzatm is the zero default.
 */
namespace ToolControlSystem.Enums
{
    public enum UserScanSourceDisplay
    {
        ExternalLzatm,
        InternalLzatm,
        Lzatm,
        MagStripe,
        OnScreenKeypad
    }
}
