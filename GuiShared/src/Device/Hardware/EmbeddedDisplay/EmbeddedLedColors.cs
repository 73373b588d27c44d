/*
 * LED colors for the embedded display; None is an alias of Off.
 */
namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public enum EmbeddedLedColors
    {
        Off,
        Red,
        Green,
        Amber,

        None = Off,
    }
}
