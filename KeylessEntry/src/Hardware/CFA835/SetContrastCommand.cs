/*
 * Sends a single contrast byte. It is not range-checked, so any value from 0 to 255 is passed
 * through.
 */
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    /// <summary>
    /// Set the LCD contrast setting
    /// </summary>
    internal class SetContrastCommand : AbstractCfa835Command
    {
        internal SetContrastCommand(byte contrast, Action<CommandResults> callback = null ) :
            base(CFA835Commands.Contrast, 1, callback)
        {
            mPayload[2] = contrast;  
        }        
    }
}
