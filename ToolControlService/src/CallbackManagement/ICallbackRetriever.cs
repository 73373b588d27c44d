using ToolControlService.CallbackUpdates;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// Feeds the updates of one channel to its ChannelManager.
    /// </summary>
    public interface ICallbackRetriever
    {
        ChannelManager CallbackChannel { set; }

        void AddCallback(ICallbackUpdate callback);

        void ExecuteCallback(ICallbackUpdate callback);
    }
}
