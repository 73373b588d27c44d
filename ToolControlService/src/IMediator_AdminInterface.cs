using ToolControlService.CallbackUpdates;

namespace ToolControlService
{
    /// <summary>
    /// The Mediator as the admin-side callers (WCF and Web API) see it.
    /// </summary>
    public interface IMediator_AdminInterface
    {
        /// <summary>
        /// Runs the update on the connected device at the location; returns its serial number.
        /// </summary>
        string RequestDeviceUpdater(ICallbackUpdate callbackUpdate, int loggedInEmployeeId, int deviceLocationId);
    }
}
