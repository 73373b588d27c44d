using System;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    /// <summary>
    /// The embedded text display and its status LEDs, shared by the controllers that register
    /// for it.
    /// </summary>
    public interface IEmbeddedDisplayManager : IDisposable
    {
        int DisplayLines { get; }
        int DisplayColumns { get; }

        char UpArrow { get; }
        char RightArrow { get; }
        char DownArrow { get; }
        char LeftArrow { get; }
        char LockIcon { get; }
        char SelectIcon { get; }
        char BlockIcon { get; }

        EmbeddedDisplayManager.Registration RegisterForControl(IEmbeddedDisplayController requestor);
        string TrimLineToFit(string line, string endOverrideString = null);
        void UpdateLedState(int ledIndex, EmbeddedLedColors color);
    }
}
