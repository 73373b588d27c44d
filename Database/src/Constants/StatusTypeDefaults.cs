using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Constants
{
    /// <summary>
    /// The status types a database ships with: one protected type per ToolStatuses value, its id
    /// being the value, named by the enum's localized text in every language.
    /// </summary>
    public static class StatusTypeDefaults
    {
        private const string DefaultBackground = "#FFFFFF";

        private static readonly ToolStatuses[] AlertStatuses =
        {
            ToolStatuses.Battery_Critical, ToolStatuses.Battery_PowerFault, ToolStatuses.MaintenanceOverdue, ToolStatuses.PastDue,
            ToolStatuses.MissingDevice, ToolStatuses.MissingHomeLock, ToolStatuses.WrongTool, ToolStatuses.ParentTemplateMismatch
        };

        private static readonly ToolStatuses[] WarningStatuses =
        {
            ToolStatuses.BatteryLow, ToolStatuses.MaintenanceWarningDue, ToolStatuses.CommunicationError, ToolStatuses.NoServiceConnection,
            ToolStatuses.ComParamMisMatch, ToolStatuses.ToolQuantityLow, ToolStatuses.ToolBelowMinKitQtyAvailable
        };

        /// <summary>
        /// Returns new objects on every call, so callers may change them. Text ids are left 0 for
        /// the caller to assign.
        /// </summary>
        public static List<WcfStatusType> GetDefaults()
        {
            var allDevices = Enum.GetValues(typeof(StatusTypeSupportedDevices)).Cast<StatusTypeSupportedDevices>().Aggregate((a, b) => a | b);
            return Enum.GetValues(typeof(ToolStatuses)).Cast<ToolStatuses>().Distinct().Select(status => new WcfStatusType
            {
                Id = (int)status,
                NameText = LocalizedText(status),
                AbbrevText = LocalizedText(status),
                Background = DefaultBackground,
                SupportedDevices = allDevices,
                Protected = true,
                Behavior = AlertStatuses.Contains(status) ? StatusTypeBehaviors.Alert
                    : WarningStatuses.Contains(status) ? StatusTypeBehaviors.Warning
                    : StatusTypeBehaviors.Normal
            }).ToList();
        }

        /// <summary>
        /// Fills each language property of the text (en, fr, ...) with the enum's text in that
        /// culture.
        /// </summary>
        private static WcfCustomText LocalizedText(ToolStatuses status)
        {
            var converter = TypeDescriptor.GetConverter(typeof(ToolStatuses));
            var text = new WcfCustomText { Localized = true };
            foreach (Languages language in Enum.GetValues(typeof(Languages)))
            {
                var code = language.ToCultureString();
                typeof(WcfCustomText).GetProperty(code)?.SetValue(text, converter.ConvertToString(null, new CultureInfo(code), status));
            }
            return text;
        }
    }
}
