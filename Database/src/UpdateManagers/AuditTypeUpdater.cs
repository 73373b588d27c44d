/*
 * Applies one audit type add, update or delete, then rewrites its location, maintenance-type and
 * status-type links. ManageUpdate loads the stored audit type into mPreviousItem, so LogChanges
 * and GetPreviousInfo depend on it having run first. mIsServiceDb switches behavior in four ways.
 * In service mode name clashes are not cleared, deleting a missing audit type throws, and a delete
 * and every link change add events to RecordedEvents. Otherwise link tables are updated without
 * events and deleting a missing audit type does nothing.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using ToolControlSystem.Interfaces;
using Database.ChangeLogging;
using Database.Validators;
using Database.Update;

namespace Database.UpdateManagers
{
    public class AuditTypeUpdater : IDbUpdateManager
    {
        private readonly WcfAuditTypeUpdate mUpdate;
        private WcfAuditType mPreviousItem;
        private readonly bool mIsServiceDb;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.QueryServer;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public AuditTypeUpdater(WcfAuditTypeUpdate update, bool isServiceDb = false)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType() { return nameof(AuditTypeUpdater); }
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
            return AuditTypeChangeLogger.LogChanges(mUpdate.AuditType, mPreviousItem, logInfo);
        }


        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfAuditTypeUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mIsServiceDb);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            AuditTypeDb auditDb = new AuditTypeDb(logInfo.DbConnection, mIsServiceDb);
            if (!mIsServiceDb)
            {
                // Outside the service database, other audit types holding this name are cleared
                // first so this one can take it.
                auditDb.ClearUniqueFieldsNotAssignedToId(mUpdate.AuditType.Id, mUpdate.AuditType.Name);
            }

            // Read after the name clearing, so the stored state decides between add, update and
            // delete.
            mPreviousItem = new Database.Getters.WcfAuditTypeGetter(logInfo.DbConnection, null, null).GetByPrimaryKey(mUpdate.AuditType.Id);

            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                {
                    if (mIsServiceDb)
                        throw new ArgumentException( string.Format("Cannot delete non-existing audit type id {0}", mUpdate.AuditType.Id));

                    // Returns before the link sections, so a delete of an unknown ID changes
                    // nothing.
                    return;
                }
                else
                {
                    auditDb.Add(mUpdate.AuditType);
                }
            }
            else if (mUpdate.Delete)
            {
                // Empty arrays make the link sections below remove every link before the audit
                // type row itself is deleted at the end.
                mUpdate.Locations = new int[0];
                mUpdate.MaintenanceTypes = new int[0];
                mUpdate.StatusTypes = new int[0];

                if (mIsServiceDb)
                {
                    // The deletion event uses the stored name, since the incoming update may carry
                    // a different one.
                    var wcfLog = AuditTypeLogBuilder.Deleted(logInfo.LogTime, logInfo.EmployeeId, mUpdate.AuditType.Id, mPreviousItem.Name);

                    new EventLogDb(logInfo.DbConnection, mIsServiceDb).AddEventLog(wcfLog);
                    RecordedEvents.Add(wcfLog);
                }
            }
            else
            {
                auditDb.Update(mUpdate.AuditType);
            }

            // Null leaves the links as stored, while an empty array removes them all. The service
            // version takes LogInfo and returns events for the changes.
            if (mUpdate.Locations != null)
            {
                if (mIsServiceDb)
                {
                    this.RecordedEvents.AddRange( new AuditTypesLocationsDb(logInfo).UpdateLocationsForAuditType(mUpdate.AuditType.Id, mUpdate.Locations));
                }
                else
                {
                    new AuditTypesLocationsDb(logInfo.DbConnection).UpdateLocationsForAuditType(mUpdate.AuditType.Id, mUpdate.Locations);
                }
            }

            if (mUpdate.MaintenanceTypes != null)
            {
                if (mIsServiceDb)
                {
                    this.RecordedEvents.AddRange( new AuditTypesMaintenanceTypesDb(logInfo).UpdateMaintenanceTypesForAuditType(mUpdate.AuditType.Id, mUpdate.MaintenanceTypes));
                }
                else
                {
                   new AuditTypesMaintenanceTypesDb(logInfo.DbConnection).UpdateMaintenanceTypesForAuditType(mUpdate.AuditType.Id, mUpdate.MaintenanceTypes);
                }
            }

            if (mUpdate.StatusTypes != null)
            {
                if (mIsServiceDb)
                {
                    this.RecordedEvents.AddRange( new AuditTypesStatusTypesDb(logInfo).UpdateStatusTypesForAuditType(mUpdate.AuditType.Id, mUpdate.StatusTypes));
                }
                else
                {
                    new AuditTypesStatusTypesDb(logInfo.DbConnection).UpdateStatusTypesForAuditType(mUpdate.AuditType.Id, mUpdate.StatusTypes);
                }
            }

            // The row is deleted last, after all its links are gone, using the item loaded from
            // the database.
            if (mUpdate.Delete)
            {
                auditDb.Delete(mPreviousItem);
            }
        }

    }
}
