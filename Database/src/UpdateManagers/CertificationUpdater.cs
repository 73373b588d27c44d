/*
 * Applies a certification add, update or delete and enforces rules on its custom text. The stored
 * row is fetched first into mPreviousItem. If no row is stored, a non-delete request becomes an
 * insert, which must carry active custom text. If a row is stored, it becomes an update, and any
 * text supplied must match the stored text. Rule breaks surface as ArgumentException thrown out of
 * ManageUpdate, not as validation errors.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class CertificationUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.Device | ConditionLocations.EventLogs;

        private WcfCertification mUpdate;
        private WcfCertification mPreviousItem;
        private List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();
        private bool mUseDbIdentity;

        public CertificationUpdater(WcfCertification update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        public string GetUpdateType()
        {
            return "CertificationUpdater";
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
            return CertificationChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<WcfEventLog> RecordedEvents => mRecordedEvents;

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfCertificationValidator.Validate(mUpdate, logInfo.DbConnection);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var dbUpdate = new CertificationDb(logInfo.DbConnection, mUseDbIdentity);
            var getter = new WcfCertificationGetter(logInfo.DbConnection);
            mPreviousItem = getter.GetByPrimaryKey(mUpdate.Id);
            if (mUpdate.Delete)
            {
                // Without database identity, the employee and master tool links for this
                // certification are deleted first, so none remain pointing at the removed id. With
                // database identity, only the certification row is deleted.
                if (!mUseDbIdentity)
                {
                    new EmployeeCertificationsDb(logInfo.DbConnection).DeleteAllForCertificationId(mUpdate.Id);
                    new MasterTools_CertificationsDb(logInfo.DbConnection).DeleteAllForCertificationId(mUpdate.Id);
                }
                dbUpdate.Delete(mUpdate);
            }
            else if (mPreviousItem == null)
            {
                // A new certification needs CustomText with at least one active string. Null text,
                // or text with only inactive strings, throws before anything is added.
                if (mUpdate.CustomText == null || CustomTextChangeLogger.LogActiveStrings(mUpdate.CustomText).Count == 0)
                {
                    throw new ArgumentException("No custom text was defined for new certification");
                }
                dbUpdate.Add(mUpdate);
            }
            else
            {
                // A null CustomText skips the check, so other fields can be updated without
                // resending the text.
                if (mUpdate.CustomText != null)
                {
                    if (!mUpdate.CustomText.TextEqual(mPreviousItem.CustomText))
                    {
                        throw new ArgumentException($"Cannot change name for certification id {mUpdate.Id}");
                    }
                }

                dbUpdate.Update(mUpdate);
            }
        }
    }
}
