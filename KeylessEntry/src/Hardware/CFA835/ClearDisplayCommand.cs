/*
 * Command with no data bytes, so its packet is just header, zero length and CRC.
 */
using System;
using GuiShared.Device.Hardware;

namespace KeylessEntry.Hardware.CFA835;

internal class ClearDisplayCommand : AbstractCfa835Command
{
    #region Constructors

    internal ClearDisplayCommand(Action<CommandResults> callback=null ) : base(CFA835Commands.ClearDisplay, 0, callback) { }

    #endregion
}
