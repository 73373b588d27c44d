/*
 * Lists what shared code reads from the running display manager; IDeviceInfoBase extends it with
 * device state. ServiceCallbacks, for one, takes EventManager, DbConnectionString, EventInfo and
 * UserDefinedFieldCache from it for each service update it applies, and the builder's factory
 * methods receive it as their target.
 */
using System.Data.Common;
using Common.EventAggregator;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ServiceInterface;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// What shared view models, overlays and updaters read from the running GUI: its factories,
    /// event aggregator, service link, database and current employee.
    /// </summary>
    public interface IDisplayManagerBase : IStreamingInfo
    {
        IEventAggregator EventManager { get; }
        IErrorHandlerFactory ErrorHandlerFactory { get; }
        ICommandFactory CommandFactory { get; }
        IObservableCollectionFactory ObservableCollectionFactory { get; }
        IAdminClientService ServiceInterface { get; }
        /// <summary>
        /// Each local database write in ServiceCallbacks opens its connection from this builder and
        /// also hands it to LogInfo.
        /// </summary>
        DbConnectionStringBuilder DbConnectionString { get; }
        WcfEmployee CurrentEmployee { get; }
        bool IsEmployeeLoggedIn { get; }
        GuiTypes GuiType { get; }
        ApplicationTypes ApplicationType { get; }
        string SystemIdentifier { get; }
        EventLogInfo EventInfo { get; }
        UserDefinedFieldCacheManager UserDefinedFieldCache { get; }
        IEmbeddedDisplayManager EmbeddedDisplay { get; }
        ServiceOperationWrapper ServiceWrapper { get; }
        bool CanDisplayQrCodes { get; }

        object GetResource(string resourceName);
    }
}
