/*
 * Applies one employee update together with its badge, access, PIN, location-profile, group and
 * certification data. ManageUpdate writes the employee row first, choosing add, deactivate or
 * plain update by comparing with the stored row. It then processes each side section only when the
 * update carries it, and a null section is left as stored. Deactivation empties several sections
 * so the later steps strip the employee's relations. In the service database, access, PIN and
 * notification change logs are written to the event log and RecordedEvents at once. LogChanges,
 * called after ManageUpdate, builds the employee, token and certification logs from the previous
 * state captured there.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using Database.Update;
using Database.ChangeLogging;
using Database.Getters;
using System;

namespace Database.UpdateManagers
{
    public class EmployeeUpdater : IDbUpdateManager
    {
        private readonly WcfEmployeeUpdate mUpdate;
        /// <summary>
        /// Filled by ManageUpdate; null afterwards means the employee was new, and LogChanges
        /// compares against it.
        /// </summary>
        private WcfEmployee mPreviousItem = null;
        private readonly bool mIsServiceDb;
        /// <summary>
        /// Set only when a service-database deactivation finds a token to delete; LogChanges then
        /// appends that token's logs.
        /// </summary>
        private EmployeeTokenUpdater mTokenUpdater;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.EmployeeDb;
        /// <summary>
        /// Certification ids held before the write; captured only in the service database, so
        /// elsewhere it stays null.
        /// </summary>
        private List<int> mPreviousCertifications = null;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public EmployeeUpdater(WcfEmployeeUpdate update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType()
        {
            return "EmployeeUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var logList = EmployeeChangeLogger.LogChanges(mUpdate.Employee, mPreviousItem, logInfo);
            if (mTokenUpdater != null)
            {
                logList.AddRange(mTokenUpdater.LogChanges(logInfo));
            }
            if (mUpdate.Certifications != null)
            {
                List<int> certsAdded;
                List<int> certsDeleted;
                // With no captured previous set, every certification in the update counts as added
                // and none as deleted.
                if (mPreviousCertifications == null)
                {
                    certsAdded = mUpdate.Certifications;
                    certsDeleted = new List<int>(0);
                }
                else
                {
                    // Set difference both ways: previous {1,2,3} and update {2,4} give added {4}
                    // and deleted {1,3}.
                    certsAdded = mUpdate.Certifications.Except(mPreviousCertifications).ToList();
                    certsDeleted = mPreviousCertifications.Except(mUpdate.Certifications).ToList();
                }

                // Each id is looked up for its display name; a certification that is not found is
                // logged with a null name.
                var certGetter = new WcfCertificationGetter(logInfo.DbConnection, null, null);
                logList.AddRange(certsAdded.Select(c =>
                    EmployeeCertificationLogBuilder.Added(logInfo.LogTime, logInfo.EmployeeId,
                    mUpdate.Employee.Id, mUpdate.Employee.HomeLocationId, c, certGetter.GetByPrimaryKey(c)?.DisplayName)));
                logList.AddRange(certsDeleted.Select(c =>
                    EmployeeCertificationLogBuilder.Deleted(logInfo.LogTime, logInfo.EmployeeId, 
                    mUpdate.Employee.Id, mUpdate.Employee.HomeLocationId, c, certGetter.GetByPrimaryKey(c)?.DisplayName)));
            }
            return logList;
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return Validators.WcfEmployeeUpdateValidator.Validate(mUpdate, logInfo, mIsServiceDb);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var employeeDb = new EmployeeDb(logInfo.DbConnection, mIsServiceDb);
            var employeeAccessDb = new EmployeeAccessDb(logInfo.DbConnection);
            var employeePinDb = new EmployeePinsDb(logInfo.DbConnection);
            mUpdate.Employee.DisplayNameRefresh();
            // Outside the service database, the badge and unique-field clearing calls run before
            // the employee row is read or written, each only when at least one of its values is
            // non-null.
            if (!mIsServiceDb)
            {
                if (mUpdate.Employee.Badge != null || mUpdate.Employee.TemporaryBadge != null)
                {
                    employeeDb.ClearBadgesNotAssignedToUser(mUpdate.Employee.Id, mUpdate.Employee.Badge, mUpdate.Employee.TemporaryBadge?.Badge);
                }
                if (mUpdate.Employee.UserName != null || mUpdate.Employee.CustomerId != null)
                {
                    employeeDb.ClearUniqueFieldsNotAssignedToUser(mUpdate.Employee.Id, mUpdate.Employee.CustomerId, mUpdate.Employee.UserName);
                }
            }
            // Read after the clearing calls; null sends the employee to Add.
            mPreviousItem = employeeDb.GetById(mUpdate.Employee.Id);
            if (mPreviousItem == null)
            {
                employeeDb.Add(mUpdate.Employee);
            }
            else if (!mPreviousItem.Deactivated && mUpdate.Employee.Deactivated) //Move to deactivated
            {
                // Reloads the stored row, so on deactivation the incoming field edits are dropped
                // and only the Deactivated flag is applied.
                mUpdate.Employee = employeeDb.GetById(mUpdate.Employee.Id);
                mUpdate.Employee.Deactivated = true;
                employeeDb.Deactivate(mUpdate.Employee);
                // Cleared on the in-memory copy after Deactivate; LogChanges compares this copy
                // with mPreviousItem, so the removed badges show up in the log.
                mUpdate.Employee.Badge = null;
                mUpdate.Employee.TemporaryBadge = null;
                // Empty, not null, lists make the profile, group and certification steps below run
                // and replace the employee's sets with nothing.
                mUpdate.LocationProfiles = new List<WcfProfileRelation>(0);
                mUpdate.Groups = new List<int>(0);
                mUpdate.Certifications = new List<int>(0);

                // Delete notifications for employee
                var notificationsDb = new NotificationsDb(logInfo.DbConnection, mIsServiceDb);
                var deletedNotifications = notificationsDb.DeleteForEmployee(mUpdate.Employee.Id, mIsServiceDb);
                // Notification logs are written only in the service database; elsewhere the
                // deletions happen without log entries.
                if (deletedNotifications.Count > 0 && mIsServiceDb)
                {
                    var eventLogDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                    foreach (var update in deletedNotifications)
                    {
                        var logList = NotificationChangeLogger.LogChanges(update, null, logInfo);
                        foreach (var log in logList)
                        {
                            eventLogDb.AddEventLog(log);
                        }
                        RecordedEvents.AddRange(logList);
                    }
                }
                // Delete scheduled reports for employee
                var scheduledReportsDb = new ScheduledReportDb(logInfo.DbConnection, mIsServiceDb);
                scheduledReportsDb.DeleteForEmployeeId(mUpdate.Employee.Id);
                var reportDb = new ReportDb(logInfo.DbConnection, mIsServiceDb);
                reportDb.DeleteForEmployeeID(mUpdate.Employee.Id);

                // Nulling the PIN section after deleting its row makes the PIN step below skip, so
                // no PIN add or log follows.
                mUpdate.EmployeePin = null;
                employeePinDb.Delete(mUpdate.Employee.Id);

                if (mIsServiceDb)
                {
                    // Likewise for access: the later access step is skipped once the row is
                    // deleted.
                    mUpdate.EmployeeAccess = null;
                    employeeAccessDb.Delete(mUpdate.Employee.Id);

                    // Delete token by empl id
                    var employeeTokenDb = new EmployeeTokensDb(logInfo.DbConnection);
                    var employeeToken = employeeTokenDb.GetByEmployeeId(mUpdate.Employee.Id);
                    if (employeeToken != null)
                    {
                        employeeToken.Delete();
                        // The token updater gets no license and skips Validate, so its
                        // ManageUpdate looks the token up by employee id; it is kept so LogChanges
                        // can add the token logs.
                        mTokenUpdater = new EmployeeTokenUpdater(employeeToken, null);
                        mTokenUpdater.ManageUpdate(logInfo);
                        RecordedEvents.AddRange(mTokenUpdater.RecordedEvents);
                    }
                }

                // Clear tool assignments for tools assigned to employee
                var assignedToolsGetter = new AssignedToolsGetter(logInfo.DbConnection, null, null);
                var assignedTools = assignedToolsGetter.FilterByEmployeeId(mUpdate.Employee.Id);
                // A null result compares false here and skips the clear.
                if (assignedTools?.Count > 0)
                {
                    var assignedToolsDb = new AssignedToolsDb(logInfo.DbConnection);
                    assignedToolsDb.ClearToolsAssignedToEmployee(mUpdate.Employee.Id);
                }
            }
            else
            {
                employeeDb.Update(mUpdate.Employee);
            }
            if (mIsServiceDb)
            {
                if (mUpdate.EmployeeAccess != null)
                {
                    // Access changes are handled only in the service database; the returned logs
                    // go straight into the event log and RecordedEvents.
                    var logList = UpdateEmployeeAccess(mUpdate.Employee.Id, mUpdate.Employee.HomeLocationId, employeeAccessDb, 
                        mUpdate.EmployeeAccess, logInfo);
                    var eventLogDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                    foreach (var log in logList)
                    {
                        eventLogDb.AddEventLog(log);
                    }
                    RecordedEvents.AddRange(logList);
                }
            }
            if (mUpdate.EmployeePin != null)
            {
                var employeeId = mUpdate.Employee.Id;
                // Fetched before any PIN write, so it decides Add or Update and serves as the old
                // value in the change log.
                var previousEmployeePin = new WcfEmployeePinGetter(logInfo.DbConnection, null, null).GetByPrimaryKey(employeeId);
                if (mUpdate.EmployeePin.Delete)
                {
                    employeePinDb.Delete(employeeId);
                }
                else
                {
                    // In the service database a plain-text PIN gets a fresh salt and hash;
                    // otherwise the salt and hash already on the update are kept and only the
                    // employee id is applied.
                    if (mIsServiceDb && mUpdate.EmployeePin.Pin != null)
                    {
                        var salt = SaltedHasher.GetSalt();
                        mUpdate.EmployeePin.UpdateSaltAndHash(salt, SaltedHasher.GetHash(mUpdate.EmployeePin.Pin, salt), employeeId);
                    }
                    else
                    {
                        mUpdate.EmployeePin.UpdateSaltAndHash(mUpdate.EmployeePin.Salt, mUpdate.EmployeePin.Hash, employeeId);
                    }

                    if (previousEmployeePin == null)
                    {
                        employeePinDb.Add(mUpdate.EmployeePin);
                    }
                    else
                    {
                        employeePinDb.Update(mUpdate.EmployeePin);
                    }
                }
                // Logged for delete requests too, with the previous PIN as the comparison.
                if (mIsServiceDb)
                {
                    var logList = EmployeePinChangeLogger.LogChanges(mUpdate.EmployeePin, previousEmployeePin, mUpdate.Employee.HomeLocationId, logInfo);
                    var eventLogDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                    foreach (var log in logList)
                    {
                        eventLogDb.AddEventLog(log);
                    }
                    RecordedEvents.AddRange(logList);
                }
            }
            if (mUpdate.LocationProfiles != null)
            {
                // The service-database variant is built from the full logInfo; either way the
                // returned events are appended to RecordedEvents.
                var profilesDb = mIsServiceDb ? new EmployeeLocationProfilesDb(logInfo) : new EmployeeLocationProfilesDb(logInfo.DbConnection);
                RecordedEvents.AddRange(profilesDb.UpdateLocationProfilesForEmployee(mUpdate.Employee.Id, mUpdate.LocationProfiles));
            }
            if (mUpdate.Groups != null)
            {
                var groupsDb = mIsServiceDb ? new EmployeesGroupsDb(logInfo) : new EmployeesGroupsDb(logInfo.DbConnection);
                RecordedEvents.AddRange(groupsDb.UpdateGroupsForEmployee(mUpdate.Employee.Id, mUpdate.Groups));
            }
            if (mUpdate.Certifications != null)
            {
                // The previous certifications are read before UpdateCertificationsForEmployee
                // replaces them, so LogChanges can diff old and new.
                if (mIsServiceDb)
                {
                    var certsGetter = new EmployeeCertificationsGetter(logInfo.DbConnection, null, null);
                    mPreviousCertifications = certsGetter.FilterByEmployeeId(mUpdate.Employee.Id)
                        .Select(c => c.Id2).ToList();
                }
                var certsDb = new EmployeeCertificationsDb(logInfo.DbConnection);
                certsDb.UpdateCertificationsForEmployee(mUpdate.Employee.Id, mUpdate.Certifications);
            }
        }

        /// <summary>
        /// Writes one employee's access record and returns its change logs; storing those logs is
        /// left to the caller.
        /// </summary>
        public static IEnumerable<WcfEventLog> UpdateEmployeeAccess(int employeeId, int employeeHomeLocationId, EmployeeAccessDb accessDb, 
            WcfEmployeeAccess employeeAccess, LogInfo logInfo)
        {
            var previousAccessInfo = accessDb.GetById(employeeId);
            employeeAccess.EmployeeId = employeeId;
            // Logs are built against the stored record fetched first, before the password fields
            // below are overwritten.
            var logList = EmployeeAccessChangeLogger.LogChanges(employeeAccess, previousAccessInfo, employeeHomeLocationId, logInfo);
            if (employeeAccess.Delete)
            {
                accessDb.Delete(employeeId);
            }
            else
            {
                var newSalt = SaltedHasher.GetSalt();
                // The incoming PwHash value is what gets hashed with a new salt, so every save
                // produces a new salt even when the input is unchanged.
                var newHash = SaltedHasher.GetHash(employeeAccess.PwHash, newSalt);
                employeeAccess.PwSalt = newSalt;
                employeeAccess.PwHash = newHash;
                employeeAccess.LastPwChange = System.DateTime.UtcNow;
                // Every save resets the failed-login count and stamps the password change time in
                // UTC.
                employeeAccess.NumFailedLogins = 0;
                if (previousAccessInfo == null)
                {
                    accessDb.Add(employeeAccess);
                }
                else
                {
                    // LastLogin is carried over from the stored record so an update does not lose
                    // it.
                    employeeAccess.LastLogin = previousAccessInfo.LastLogin;
                    accessDb.Update(employeeAccess);
                }
            }
            return logList;
        }
    }
}
