/*
 * Creates or deletes a tracking bag together with the tag that points at it, and exposes the bag
 * ID for logging. Validate checks the tag first. ManageUpdate then writes both rows and sets
 * TrackingBagId. LogChanges and GetPreviousInfo read that ID, so before ManageUpdate runs they see
 * 0.
 */
using Database.ChangeLogging;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Database.UpdateManagers
{
    public class TrackingBagUpdater : IDbUpdateManager
    {
        private string mBagTag;
        private bool mIsDeleting;

        public TrackingBagUpdater(string bagTag, bool isDeleting)
        {
            mBagTag = bagTag;
            mIsDeleting = isDeleting;
        }

        /// <summary>
        /// Set only by ManageUpdate: the new bag's ID when adding, or the deleted bag's ID taken
        /// from its tag when deleting.
        /// </summary>
        public int TrackingBagId { get; private set; }
        public ConditionLocations ConditionLocation { get => ConditionLocations.TrackingBagUpdater; }
        /// <summary>
        /// Each read builds a fresh empty list, so anything added to the returned list is not kept.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get => new List<WcfEventLog>(); }

        public string GetPreviousInfo()
        {
            return $"{ nameof(TrackingBagId) } = {TrackingBagId}";
        }

        public string GetUpdateInfo()
        {
            if (mBagTag == null)
            {
                return "(Empty)";
            }

            StringBuilder updateInfo = new StringBuilder();
            updateInfo.Append("mBagTag = " + mBagTag + "; ");
            updateInfo.Append($"{nameof(mIsDeleting)} = {mIsDeleting}; ");
            return updateInfo.ToString();
        }

        public string GetUpdateType()
        {
            return "TrackingBagUpdater";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var trackingBag = new WcfTrackingBag(TrackingBagId) { Tag = mBagTag };
            List<WcfEventLog> eventLogs = TrackingBagChangeLogger.LogChanges(trackingBag, mIsDeleting, logInfo);
            return eventLogs;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var trackingBagDb = new TrackingBagDb(logInfo.DbConnection);
            var tagDb = new TagDb(logInfo.DbConnection);
            if (mIsDeleting)
            {
                // The tag is read before it is deleted because its TrackingID names the bag to
                // delete; .Value throws if the tag is missing or has no tracking ID, which are the
                // two cases Validate reports.
                WcfTag tag = tagDb.GetByTag(mBagTag);
                tagDb.Delete(mBagTag);
                trackingBagDb.Delete(tag.TrackingID.Value);
                TrackingBagId = tag.TrackingID.Value;
            }
            else
            {
                // The bag is added first so that its returned ID can be stored on the new tag.
                TrackingBagId = trackingBagDb.Add();
                tagDb.Add(new WcfTag(mBagTag, null, null, null, TrackingBagId));
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            if (mIsDeleting)
            {
                var tagDb = new TagDb(logInfo.DbConnection);
                WcfTag tag = tagDb.GetByTag(mBagTag);
                if (tag == null)
                {
                    return new List<ValidationError>()
                    {
                        new ValidationError(-1, ValidationErrorTypes.ValidTagMissing, FieldTypes.ValidTag, mBagTag)
                    };
                }
                else if (!tag.TrackingID.HasValue)
                {
                    return new List<ValidationError>()
                    {
                        new ValidationError(-1, ValidationErrorTypes.TagNotInUse, FieldTypes.ValidTag, mBagTag, "Tag is not associated with a tracking bag")
                    };
                }
            }
            else
            {
                // When adding, the bag tag goes through the shared tag check with -1 as the ID,
                // and that single failure is returned on its own.
                if (!Validators.TagValidator.ValidateTag(mBagTag, -1, logInfo.DbConnection, existingTag => existingTag != null, out ValidationError validationError))
                {
                    return new List<ValidationError>() { validationError };
                }
            }
            
            return new List<ValidationError>();
        }
    }
}
