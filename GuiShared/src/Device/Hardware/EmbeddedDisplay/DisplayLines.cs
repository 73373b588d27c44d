namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    /// <summary>
    /// Locked line counts for EmbeddedDisplayController: the text begins below the locked lines.
    /// </summary>
    public static class DisplayLines
    {
        public const int OnlyOnLine3 = 2;
    }
}
