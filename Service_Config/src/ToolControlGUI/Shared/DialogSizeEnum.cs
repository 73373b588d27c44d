namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Width the overlay host gives an admin overlay.
    /// </summary>
    public enum DialogSizeEnum
    {
        SMALL,
        MEDIUM,
    }
}
