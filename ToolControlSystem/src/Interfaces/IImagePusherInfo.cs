using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// An object whose image can be pushed to the service.
    /// </summary>
    public interface IImagePusherInfo
    {
        WcfFileTransferRequest GetImageFileTransferInfo();
    }
}
