using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    /// <summary>
    /// This undocumented command stores the current state of the LCD as the default when power is cycled.
    /// </summary>
    internal class SetBootStateCommand : AbstractCfa835Command
    {
        /// <summary>
        /// The command has no payload; whatever state is current when it runs becomes the power-up
        /// state.
        /// </summary>
        internal SetBootStateCommand(Action<CommandResults> callback = null) :
            base(CFA835Commands.StoreCurrentAsBootState, 0, callback)
        {

        }
    }
}
