using System.Data.Common;
using Common.EventAggregator;
using ToolControlSystem.Interfaces;

namespace ToolControlService
{
    /// <summary>
    /// What the service's background managers need from the Mediator.
    /// </summary>
    public interface IServiceInfo
    {
        DbConnectionStringBuilder DbConnectionString { get; }

        IEmailSupport EmailManager { get; }

        IEventAggregator ServiceEventAggregator { get; }

        IUserDefinedFieldCacheProvider UserDefinedFieldCache { get; }
    }
}
