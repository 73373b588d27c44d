namespace ToolControlGUI.Shared.SelectorButtons
{
    /// <summary>
    /// The button choices of the standard dialogs.
    /// </summary>
    public enum DialogOverlayOptions
    {
        Discard,
    }
}
