/*
 * USB is the only scanner connection and also the zero default.
 */
namespace ToolControlSystem.Enums
{
    public enum CardScannerConfig
    {
        USB
    }
}
