/*
 * Checks a proposed change of authentication settings against the stored settings and returns a
 * list of validation errors, empty when the change passes. The stored parameters are read through
 * the given connection and compared with the new ones. Credentials are demanded only when the mode
 * changes or a stored domain is dropped. The employee named in the parameters is then checked by
 * user name, and the login is checked as the new mode needs: present for ToolSystem, authenticated
 * against the domains for Windows, or matched to a known domain for CurrentWindowsUser.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

using ToolControlOperations;

namespace ToolControlService.Validators
{
    public static class AuthenticationParamsServiceValidator
    {
        /// <summary>
        /// Extension method. A null item, or one with BypassLoginCheck set, gives an empty list
        /// without touching the database. Problems are collected as errors rather than thrown,
        /// except an unhandled mode, which throws.
        /// </summary>
        public static List<ValidationError> ServiceValidate(this AuthenticationParameters item, DbConnection dbConnection)
        {
            List<ValidationError> errors = new List<ValidationError>();

            if (item is not null)
            {
                // bypass validation if not wanted (meant only for system internal service callback)
                if (item.BypassLoginCheck is false)
                {
                    // Reads the stored settings through the caller's connection so that a change
                    // leaving them as they are needs no credentials.
                    AuthenticationParameters currentItem = new Database.Update.ServiceParametersDb(dbConnection).GetAuthenticationParams();

                    // Credentials are needed only when the mode differs or a stored domain is
                    // missing from the new list. Example: stored {A, B} and new {A} triggers the
                    // checks, because B is dropped. Stored {A} and new {A, B} does not, since
                    // adding domains needs no credentials. If either list is null, only the mode
                    // comparison counts.
                    if (currentItem.Mode != item.Mode
                        || ((currentItem.UserDomains is not null && item.UserDomains is not null) &&
                            currentItem.UserDomains.Any(ud => !item.UserDomains.Contains(ud))))
                    {
                        // The checks run in order and stop at the first failure: missing employee
                        // id, then blank user name, then the user-name lookup, and only then the
                        // mode-specific login check.
                        if (item.EmployeeId is null)
                            errors.Add(new ValidationError(
                                -1,
                                ValidationErrorTypes.NullValue,
                                FieldTypes.Properties,
                                nameof(AuthenticationParameters.EmployeeId),
                                GUIStrings.CredentialsRequired));
                        else if (string.IsNullOrWhiteSpace(item.EmployeeUserName))
                            errors.Add(new ValidationError(
                                -1,
                                ValidationErrorTypes.EmptyValue,
                                FieldTypes.Name,
                                string.Empty,
                                null));
                        else
                        {
                            // The user name must pass the lookup for the given employee id. On
                            // failure, the error produced by that validator is reported unchanged.
                            if (Database.Validators.WcfEmployeeValidator.ValidateUserName(item.EmployeeUserName, item.EmployeeId.Value, dbConnection, true, out ValidationError error) is false)
                                errors.Add(error);
                            else
                            {
                                // Switches on the new mode, not the stored one, so the login is
                                // judged under the settings being applied.
                                switch (item.Mode)
                                {
                                    case AuthenticationMode.ToolSystem:
                                        // ToolSystem mode requires a non-empty Login here, and
                                        // reports its absence against the password field.
                                        if (string.IsNullOrEmpty(item.Login))
                                            errors.Add(new ValidationError(
                                                -1,
                                                ValidationErrorTypes.EmptyValue,
                                                FieldTypes.Password,
                                                string.Empty,
                                                null));
                                        break;
                                    case AuthenticationMode.Windows:
                                        // Builds a local authenticator set to Windows mode. It
                                        // uses the new domain list, or all domains from
                                        // UserDomainsDb when the new list is null, so the user is
                                        // authenticated against the settings being applied.
                                        Authenticator authenticator = new Authenticator()
                                        {
                                            AuthenticationParametersCurrent = new AuthenticationParameters
                                            {
                                                Mode        = AuthenticationMode.Windows,
                                                UserDomains = item.UserDomains is null
                                                                    ? new Database.Update.UserDomainsDb(dbConnection)
                                                                        .GetListOfAll().ToArray()
                                                                    : item.UserDomains
                                            }
                                        };
                                        // Login is passed as the password for the employee's user
                                        // name.
                                        var result = authenticator.AuthenticateUser(item.EmployeeUserName, item.Login, dbConnection, out int employeeId);
                                        // Both Success and InDefaultRoleProgramDefined count as a
                                        // passed login. Any other result is reported as
                                        // LoginFailed.
                                        if (result != AuthenticationResult.Success
                                            && result != AuthenticationResult.InDefaultRoleProgramDefined)
                                            errors.Add(new ValidationError(
                                                -1,
                                                ValidationErrorTypes.NullValue,
                                                FieldTypes.SysUserName,
                                                string.Empty,
                                                GUIStrings.LoginFailed));
                                        break;
                                    case AuthenticationMode.CurrentWindowsUser:
                                        // In this mode, Login holds a domain name compared with
                                        // the domain list below, and it must be given.
                                        if (string.IsNullOrEmpty(item.Login))
                                            errors.Add(new ValidationError(
                                                -1,
                                                ValidationErrorTypes.IllegalValue,
                                                FieldTypes.DropDownListOption_AuthMode,
                                                string.Empty,
                                                EnumStrings.AuthenticationMode_CurrentWindowsUser));

                                        // Login must match one of the new domains, ignoring case,
                                        // or one of all stored domains when the new list is null.
                                        // Example: "corp" passes against a list containing "CORP".
                                        if (item.UserDomains is not null)
                                        {
                                            if (!item.UserDomains.Any(ud => string.Equals(ud, item.Login, StringComparison.OrdinalIgnoreCase)))
                                                errors.Add(new ValidationError(
                                                    -1,
                                                    ValidationErrorTypes.IllegalValue,
                                                    FieldTypes.DropDownListOption_AuthMode,
                                                    item.Login,
                                                    EnumStrings.AuthenticationMode_CurrentWindowsUser));
                                        }
                                        else if (!(new Database.Update.UserDomainsDb(dbConnection).GetListOfAll()
                                            .Any(ud => string.Equals(ud, item.Login, StringComparison.OrdinalIgnoreCase))))
                                            errors.Add(new ValidationError(
                                                -1,
                                                ValidationErrorTypes.IllegalValue,
                                                FieldTypes.DropDownListOption_AuthMode,
                                                item.Login,
                                                EnumStrings.AuthenticationMode_CurrentWindowsUser));
                                        break;
                                    default:
                                        // Any mode without a case above throws rather than
                                        // returning a validation error.
                                        throw new NotImplementedException($"Mode type {item.Mode} not implemented");
                                }
                            }
                        }
                    }
                }
            }

            return errors;
        }
    }
}
