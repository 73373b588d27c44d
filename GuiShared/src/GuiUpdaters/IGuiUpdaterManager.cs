using Common.EventAggregator;
using Database.ChangeLogging;
using ToolControlSystem.Enums;

namespace GuiShared.GuiUpdaters
{
    /// <summary>
    /// A change made from a GUI: sent to the service with Execute, or written straight to the
    /// local database with ManageUpdate.
    /// </summary>
    public interface IGuiUpdaterManager<T> where T : IDisplayManagerBase
    {
        ConditionLocations ConditionLocation { get; }
        LogInfo Execute(T info);
        void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator, bool saveEventLogs = true);
    }

    public interface IGuiUpdaterManager : IGuiUpdaterManager<IDisplayManagerBase>
    {
    }
}
