namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// The list a channel joins when it is created and leaves when it closes or faults.
    /// </summary>
    public interface IChannelListManager
    {
        void AddChannel(ChannelManager channel);

        void RemoveChannel(ChannelManager channel);
    }
}
