using System;
using System.Globalization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the parts of a kit template. The kit's master tool id goes into
    /// DataIDIs and the part's master tool id into DataIDWas, so the Was/Is slots do not mean
    /// before/after here; the sublocation the part belongs to is the generic location.
    /// </summary>
    public static class MasterToolParentChildLogBuilder
    {
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int parentMasterToolId, int childMasterToolId, int? locationGenericsId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                LocationGenericID = locationGenericsId,
                DataType = EventLogDataTypes.MasterToolId,
                DataIDIs = parentMasterToolId,
                DataIDWas = childMasterToolId,
                Data = data
            };
        }

        private static string FormatQuantity(decimal? quantity) => quantity?.ToString(CultureInfo.InvariantCulture) ?? EventLog.EMPTY_SYMBOL;

        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int parentMasterToolId, int childMasterToolId, int? locationGenericsId)
            => Create(LogActions.MasterToolParentChildAdded, eventTime, employeeId, parentMasterToolId, childMasterToolId, locationGenericsId);

        public static WcfEventLog Removed(DateTime? eventTime, int employeeId, int parentMasterToolId, int childMasterToolId, int? locationGenericsId)
            => Create(LogActions.MasterToolParentChildRemoved, eventTime, employeeId, parentMasterToolId, childMasterToolId, locationGenericsId);

        /// <summary>
        /// The caller's label, e.g. the localized "Min Quantity", precedes the old and new values.
        /// </summary>
        public static WcfEventLog MinQuantityChanged(DateTime? eventTime, int employeeId, int parentMasterToolId, int childMasterToolId, int? locationGenericsId, string label, decimal? quantityWas, decimal? quantityIs)
            => Create(LogActions.MasterToolParentChildMinQuantityChanged, eventTime, employeeId, parentMasterToolId, childMasterToolId, locationGenericsId, EventLog.FormatDataFieldForChangeWithLabel(label, FormatQuantity(quantityWas), FormatQuantity(quantityIs)));

        public static WcfEventLog ReloadQuantityChanged(DateTime? eventTime, int employeeId, int parentMasterToolId, int childMasterToolId, int? locationGenericsId, string label, decimal? quantityWas, decimal? quantityIs)
            => Create(LogActions.MasterToolParentChildReloadQuantityChanged, eventTime, employeeId, parentMasterToolId, childMasterToolId, locationGenericsId, EventLog.FormatDataFieldForChangeWithLabel(label, FormatQuantity(quantityWas), FormatQuantity(quantityIs)));
    }
}
