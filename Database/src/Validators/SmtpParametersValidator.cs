using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Mail;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    /// <summary>
    /// Checks the e-mail server settings. With no host name e-mail is off and nothing else is
    /// checked; with one, the port must be a TCP port and the sender a valid address.
    /// </summary>
    public static class SmtpParametersValidator
    {
        public const int MIN_PORT = 1;
        public const int MAX_PORT = 65535;

        public static List<ValidationError> Validate(this SmtpParameters item, string updatedSmtpPassword, DbConnection dbConnection, bool isServiceDb)
        {
            var errors = new List<ValidationError>();
            if (string.IsNullOrWhiteSpace(item.HostName))
                return errors;

            if (item.HostPort < MIN_PORT || item.HostPort > MAX_PORT)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.HostPort, item.HostPort.ToString(), $"{MIN_PORT} - {MAX_PORT}"));
            }
            if (!IsValidAddress(item.FromAddress))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.SmtpFromAddress, item.FromAddress));
            }
            return errors;
        }

        private static bool IsValidAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return false;
            try
            {
                return new MailAddress(address).Address == address.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
