namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    /// <summary>
    /// Keys of the embedded display's keypad. The keypad and the menus name the same keys
    /// differently, so the other names are aliases.
    /// </summary>
    public enum EmbeddedDisplayButtons
    {
        TopArrow,
        BottomArrow,
        LeftArrow,
        RightArrow,
        OkButton,
        CancelButton,

        Up = TopArrow,
        Down = BottomArrow,
        Left = LeftArrow,
        Back = LeftArrow,
        Right = RightArrow,
        Forward = RightArrow,
        Enter = OkButton,
        Esc = CancelButton,
        Cancel = CancelButton,
        LogOut = CancelButton,
    }
}
