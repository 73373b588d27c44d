namespace GuiShared.Printers
{
    /// <summary>
    /// Stored by number (PrinterConfig.TypeInt and the printer NameId ids), so the order is fixed.
    /// </summary>
    public enum SupportedPrinterTypes
    {
        Label_Zebra,
        Receipt_Zebra,
        Receipt_Generic,
    }
}
