/*
 * Collects every problem in the authentication settings at once rather than stopping at the first.
 * Each error uses -1 as its item id because the settings are not a stored row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    /// <summary>
    /// Checks the login settings themselves (the service also checks the credentials, in
    /// AuthenticationParamsServiceValidator): a known mode, and for domain logins at least one
    /// domain, none of them blank.
    /// </summary>
    public static class AuthenticationParametersValidator
    {
        /// <summary>
        /// Applied to each domain on its own.
        /// </summary>
        public const int USER_DOMAIN_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(AuthenticationParameters item, DbConnection dbConnection)
        {
            var errors = new List<ValidationError>();
            // Catches a number cast to the enum that matches no named mode.
            if (!Enum.IsDefined(typeof(AuthenticationMode), item.Mode))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.AuthenticationMode, item.Mode.ToString()));
            }
            // Only domain-based mode requires domains; a null array counts as empty.
            if (item.Mode == AuthenticationMode.DomainBased && (item.UserDomains == null || item.UserDomains.Length == 0))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Empty, FieldTypes.AuthenticationDomains, string.Empty));
            }
            // Domains are checked in every mode, so each blank or over-long domain adds its own
            // error. For example, 256 characters gives TooLong.
            foreach (var domain in item.UserDomains ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(domain))
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.CannotBeBlank, FieldTypes.AuthenticationDomains, domain));
                else if (domain.Length > USER_DOMAIN_MAX_LENGTH)
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.TooLong, FieldTypes.AuthenticationDomains, domain, $"Max = {USER_DOMAIN_MAX_LENGTH}"));
            }
            return errors;
        }
    }
}
