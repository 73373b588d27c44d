using ToolControlService.CallbackManagement;

namespace ToolControlService.ToolCribSeatManagement
{
    /// <summary>
    /// An admin session that holds a licensed tool crib seat for as long as its channel is open.
    /// </summary>
    public interface IToolCribSeat
    {
        ChannelManager AdminChannel { get; }
    }
}
