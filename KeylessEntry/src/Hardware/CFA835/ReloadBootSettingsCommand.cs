using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    /// <summary>
    /// Undocumented command (only available from the CrystalFontz support forums).
    /// Reloads the watchdog, backlights, and GPO settings from 
    /// the state loaded into non-volatile memory on boot.
    /// </summary>
    internal class ReloadBootSettingsCommand : AbstractCfa835Command
    {
        /// <summary>
        /// Sent as a Restart command; the three payload bytes select this reset mode, and the
        /// device acts only on these exact values.
        /// </summary>
        internal ReloadBootSettingsCommand(Action<CommandResults> callback = null) :
            base(CFA835Commands.Restart, 3, callback)
        {
            mPayload[2] = 8;           // Selected Reset Mode
            mPayload[3] = 18;
            mPayload[4] = 99;
        }
    }
}
