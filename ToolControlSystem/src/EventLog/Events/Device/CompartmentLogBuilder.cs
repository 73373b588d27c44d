using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds compartment events for a device: the compartment id goes into DataIDIs, the tool in
    /// it into ToolId, and Data names the compartment number.
    /// </summary>
    public static class CompartmentLogBuilder
    {
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, WcfCompartment compartment, EventLogInfo eventInfo, string data)
        {
            var log = eventInfo.CreateEventLogDevice(action, eventTime, data);
            log.ToolId = compartment.ToolID;
            log.DataType = EventLogDataTypes.Compartment;
            log.DataIDIs = compartment.ID;
            return log;
        }

        private static string Number(WcfCompartment compartment) => EventLog.FormatDataFieldForNameWithLabel(compartment.Type.ToString(), compartment.CompartmentNumber.ToString());

        public static WcfEventLog Added(DateTime? eventTime, WcfCompartment compartment, EventLogInfo eventInfo) => Create(LogActions.CompartmentAdded, eventTime, compartment, eventInfo, Number(compartment));
        public static WcfEventLog Deleted(DateTime? eventTime, WcfCompartment compartment, EventLogInfo eventInfo) => Create(LogActions.CompartmentDeleted, eventTime, compartment, eventInfo, Number(compartment));

        /// <summary>
        /// The tool put into or taken out of the compartment, as "number: old -> new" tool ids.
        /// </summary>
        public static WcfEventLog ToolChanged(DateTime? eventTime, WcfCompartment compartment, int? toolIdWas, EventLogInfo eventInfo)
            => Create(LogActions.CompartmentToolChanged, eventTime, compartment, eventInfo,
                EventLog.FormatDataFieldForChangeWithLabel(compartment.CompartmentNumber.ToString(), toolIdWas?.ToString(), compartment.ToolID?.ToString()));
    }
}
