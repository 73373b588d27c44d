namespace GuiShared
{
    /// <summary>
    /// Payloads for BuzzerRequestEvent.
    /// </summary>
    public static class BuzzCode
    {
        public const int BatteryRemaining = 1;
    }
}
