using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace Database.Validators
{
    /// <summary>
    /// Checks the service preferences before they are saved or used to reach the database. Only
    /// the features that are switched on are checked.
    /// </summary>
    public static class ServicePreferencesValidator
    {
        public const int MIN_PORT = 1;
        public const int MAX_PORT = 65535;

        /// <summary>
        /// The database connection settings: a server and a database, and a user when SQL Server
        /// logins are used.
        /// </summary>
        public static List<ValidationError> DbInfoValidate(ServicePreferences preferences)
        {
            var errors = new List<ValidationError>();
            RequireText(errors, preferences.DatabaseServer, FieldTypes.DatabaseServer);
            RequireText(errors, preferences.DatabaseName, FieldTypes.DatabaseName);
            if (!preferences.DatabaseUseWindowsAuthentication)
                RequireText(errors, preferences.DatabaseUser, FieldTypes.Username);
            return errors;
        }

        /// <summary>
        /// Everything: the database settings, the ports of the enabled endpoints, and the counts
        /// that must be positive when their feature is on.
        /// </summary>
        public static List<ValidationError> Validate(ServicePreferences preferences)
        {
            var errors = DbInfoValidate(preferences);
            if (preferences.IsTcpServiceEnabled)
            {
                CheckPort(errors, preferences.ServicePort, FieldTypes.ServicePort);
                CheckPort(errors, preferences.ServiceStreamingPort, FieldTypes.StreamingPort);
            }
            if (preferences.IsHttpsServiceEnabled)
            {
                RequireText(errors, preferences.ServiceHttpsHostName, FieldTypes.ServiceHttpsHostName);
                CheckPort(errors, preferences.ServiceHttpsPort, FieldTypes.ServiceHttpsPort);
            }
            if (preferences.IsApiHttpEnabled)
                CheckPort(errors, preferences.ApiHttpPort, FieldTypes.ApiHttpPort);
            if (preferences.IsApiHttpsEnabled)
                CheckPort(errors, preferences.ApiHttpsPort, FieldTypes.ApiHttpsPort);
            if (preferences.IsServiceThrottlingOverriden)
                CheckPositive(errors, preferences.ServiceThrottling, FieldTypes.ServiceThrottling);
            if (preferences.IsAutoClearHistoryEnabled)
                CheckPositive(errors, preferences.AutoClearHistoryDays, FieldTypes.AutoClearHistoryDays);
            if (preferences.IsAutoClearArchiveImagesEnabled)
                CheckPositive(errors, preferences.AutoClearArchiveImageDays, FieldTypes.AutoClearArchiveImageDays);
            return errors;
        }

        private static void RequireText(List<ValidationError> errors, string value, FieldTypes field)
        {
            if (string.IsNullOrWhiteSpace(value))
                errors.Add(new ValidationError(-1, ValidationErrorTypes.CannotBeBlank, field, value));
        }

        private static void CheckPort(List<ValidationError> errors, int port, FieldTypes field)
        {
            if (port < MIN_PORT || port > MAX_PORT)
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, field, port.ToString(), $"{MIN_PORT} - {MAX_PORT}"));
        }

        private static void CheckPositive(List<ValidationError> errors, int value, FieldTypes field)
        {
            if (value < 1)
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, field, value.ToString(), ">= 1"));
        }
    }
}
