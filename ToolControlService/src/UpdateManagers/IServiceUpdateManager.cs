using System.Collections.Generic;
using Common.EventAggregator;
using Database.ChangeLogging;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;

namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// One update the Mediator validates and applies inside its shared transaction; the callbacks
    /// it collects go to the admin clients after the commit.
    /// </summary>
    public interface IServiceUpdateManager
    {
        bool AlwaysWriteLogs { get; }

        bool GeneratesDevicePendingUpdates { get; }

        List<ICallbackUpdate> Callbacks { get; }

        string GetUpdateType();

        string GetUpdateInfo();

        string GetPreviousInfo();

        List<ValidationError> Validate(LogInfo logInfo);

        void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null);
    }
}
