/*
 * Turns a user name and password into an AuthenticationResult and, when the login is accepted, the
 * employee id. The employee record is looked up before the mode is chosen. Windows and
 * CurrentWindowsUser logins that pass fall through to a shared tail, which decides between a full
 * login and the default role. Only ToolSystem mode writes to the database, recording failed and
 * successful logins against the employee's access row. With no parameters set, the mode is
 * ToolSystem and the domain list is empty.
 */
using System;
using System.Data.Common;
using System.DirectoryServices;
using System.Linq;
using System.ServiceModel;
using Common;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations
{
    /// <summary>
    /// Checks a user name and password under the authentication mode in
    /// AuthenticationParametersCurrent: the stored salted hash (ToolSystem), a bind to one of the
    /// user domains (Windows), or the caller's Windows identity (CurrentWindowsUser, where the
    /// password field carries the domain).
    /// </summary>
    public class Authenticator
    {
        public AuthenticationParameters AuthenticationParametersCurrent { get; set; }

        public AuthenticationResult AuthenticateUser(string userName, string password, DbConnection dbConnection, out int employeeId)
        {
            // Set before any return so callers see -1 unless a branch assigns the id explicitly.
            employeeId = -1;
            if (string.IsNullOrEmpty(password))
            {
                return AuthenticationResult.BlankPassword;
            }

            var employeeDb = new EmployeeDb(dbConnection, true);
            int id = employeeDb.GetIdForUserName(userName);
            var employee = id == -1 ? null : employeeDb.GetById(id);
            var mode = AuthenticationParametersCurrent?.Mode ?? AuthenticationMode.ToolSystem;
            // A null UserDomains leaves the array empty, so Windows and CurrentWindowsUser logins
            // then fail, because Any over an empty array is false.
            string[] domains = AuthenticationParametersCurrent?.UserDomains ?? new string[0];

            switch (mode)
            {
                case AuthenticationMode.ToolSystem:
                    if (employee == null || employee.Deactivated)
                    {
                        return AuthenticationResult.UnknownError;
                    }
                    var accessDb = new EmployeeAccessDb(dbConnection);
                    var access = accessDb.GetById(id);
                    // The password hashed with the stored salt must match the user's stored hash.
                    // A row without a salt also counts as a failure and records a failed login.
                    if (access?.PwSalt == null || accessDb.GetForAuthenticatedUser(userName, SaltedHasher.GetHash(password, access.PwSalt)) == null)
                    {
                        accessDb.UpdateForFailedLogin(id);
                        return AuthenticationResult.UnknownError;
                    }
                    accessDb.UpdateForSuccessfulLogin(id);
                    employeeId = id;
                    // ForcePwChange still accepts the login and sets employeeId, but tells the
                    // caller a new password is needed.
                    return access.ForcePwChange ? AuthenticationResult.ForcePasswordChange : AuthenticationResult.Success;

                case AuthenticationMode.Windows:
                    // Domains are tried in order and Any stops at the first successful bind;
                    // DomainBind logs each failed bind.
                    if (!domains.Any(domain => DomainBind(domain, userName, password)))
                    {
                        return AuthenticationResult.UnknownError;
                    }
                    break;

                case AuthenticationMode.CurrentWindowsUser:
                    var identity = ServiceSecurityContext.Current?.WindowsIdentity;
                    // Example: userName "jsmith" with password "CORP" passes only if "CORP" is one
                    // of the user domains and the caller's identity is "CORP\jsmith", with case
                    // ignored.
                    if (identity == null || !identity.IsAuthenticated
                        || !domains.Any(d => string.Equals(d, password, StringComparison.OrdinalIgnoreCase))
                        || !string.Equals(identity.Name, password + "\\" + userName, StringComparison.OrdinalIgnoreCase))
                    {
                        return AuthenticationResult.UnknownError;
                    }
                    break;

                default:
                    return AuthenticationResult.UnknownError;
            }

            // A domain user without an active employee record only gets the default role.
            if (employee == null || employee.Deactivated)
            {
                return AuthenticationResult.InDefaultRoleProgramDefined;
            }
            employeeId = id;
            return AuthenticationResult.Success;
        }

        private static bool DomainBind(string domain, string userName, string password)
        {
            try
            {
                // Bad credentials and unreachable domains both surface as exceptions, which the
                // catch turns into false.
                using (var entry = new DirectoryEntry("LDAP://" + domain, userName, password))
                {
                    // Reading the native object forces the bind with the given credentials.
                    return entry.NativeObject != null;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"Domain login to {domain} failed: {e.Message}");
                return false;
            }
        }
    }
}
