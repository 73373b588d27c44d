using System;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.Interfaces;

namespace KeylessEntry.Hardware.CFA835;

/// <summary>
/// A display command that reports its outcome through a settable results callback.
/// </summary>
internal interface ICfa835CommandProvider : IGenericCommandProvider<CFA835Commands>
{
    Action<CommandResults> ResultsCallback { get; set; }
}
