using System;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    /// <summary>
    /// Something that has control of the embedded display and takes its button presses.
    /// </summary>
    public interface IEmbeddedDisplayController : IDisposable
    {
        bool OverridesButtonPress { get; }

        /// <summary>
        /// Returns true when the press was used.
        /// </summary>
        bool OnButtonPressed(EmbeddedDisplayButtons button);

        /// <summary>
        /// Called by a child controller as it closes, so this one can take the display back.
        /// </summary>
        void ChildClosing();
    }
}
