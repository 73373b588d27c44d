/*
 * Applies one verification add, update or delete as an IDbUpdateManager. ManageUpdate reads the
 * stored verification as the previous item, then adds, updates or deletes it and rewrites its
 * master tool assignments. Event logs are collected in RecordedEvents along the way. LogChanges
 * and GetPreviousInfo read the previous item that ManageUpdate captures. Service and non-service
 * databases differ in how VerificationDb is built, in the clearing step before the read, and in
 * whether deleting a missing verification throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class VerificationUpdater : IDbUpdateManager
    {
        private readonly WcfVerificationUpdate mUpdate;
        /// <summary>
        /// Set by ManageUpdate; null before it runs or when no stored verification has the update's
        /// id.
        /// </summary>
        private WcfVerification mPreviousItem;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        private readonly bool mIsServiceDb;

        public VerificationUpdater(WcfVerificationUpdate update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType() => nameof(VerificationUpdater);
        public string GetUpdateInfo() => mUpdate?.LogInfo() ?? "(Empty)";
        public string GetPreviousInfo() => mPreviousItem?.LogInfo() ?? "(Empty)";

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return VerificationChangeLogger.LogChanges(mUpdate.Verification, mPreviousItem, logInfo);
        }

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.VERIFICATION | ConditionLocations.MASTERTOOL | ConditionLocations.EVENTLOG;

        public List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            return WcfVerificationUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mIsServiceDb);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            // A service database builds VerificationDb from the whole LogInfo; otherwise only the
            // connection and false are passed.
            var verificationDb = mIsServiceDb ? new VerificationDb(logInfo) : new VerificationDb(logInfo.DbConnection, false);
            if (!mIsServiceDb)
            {
                // Runs only on non-service databases, before the stored item is read, with this
                // verification's id and name.
                verificationDb.ClearUniqueFieldsNotAssignedToId(mUpdate.Verification.Id, mUpdate.Verification.Name);
            }
            var verificationGetter = new WcfVerificationGetter(logInfo.DbConnection, null, null);
            mPreviousItem = verificationGetter.GetByPrimaryKey(mUpdate.Verification.Id);

            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                {
                    if (mIsServiceDb)
                        throw new ArgumentException($@"Cannot delete non-existing verification id {mUpdate.Verification.Id}");
                    // On a non-service database, deleting a verification that is not stored is
                    // silently a no-op.
                    return;
                }

                verificationDb.Add(mUpdate.Verification);
            }
            else
            {
                if (mUpdate.Delete)
                {
                    // Empty lists, not null, make the assignment calls below run with no master
                    // tools instead of being skipped.
                    mUpdate.MasterToolIdsForIssue = new int[] { };
                    mUpdate.MasterToolIdsForReturn = new int[] { };
                    if (mIsServiceDb)
                    {
                        // The Deleted event uses the stored name from the previous item and is
                        // both saved and added to RecordedEvents.
                        var logEvent = VerificationLogBuilder.Deleted(logInfo.LogTime, logInfo.EmployeeId, mUpdate.Verification.Id, mPreviousItem.Name);
                        var eventDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                        eventDb.AddEventLog(logEvent);
                        RecordedEvents.Add(logEvent);
                    }
                }
                else
                {
                    verificationDb.Update(mUpdate.Verification);
                }
            }

            // A null list skips the call, leaving that kind of assignment as it is.
            if (mUpdate.MasterToolIdsForIssue != null)
            {
                RecordedEvents.AddRange(verificationDb.AssignToMasterTools(mUpdate.Verification, mUpdate.MasterToolIdsForIssue, forIssue: true));
            }
            if (mUpdate.MasterToolIdsForReturn != null)
            {
                RecordedEvents.AddRange(verificationDb.AssignToMasterTools(mUpdate.Verification, mUpdate.MasterToolIdsForReturn, forIssue: false));
            }

            // The row is deleted last, after its master tool assignments have been rewritten with
            // the emptied lists.
            if (mUpdate.Delete)
            {
                verificationDb.Delete(mPreviousItem);
            }
        }
    }
}
