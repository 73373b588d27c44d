/*
 * Adds, updates or deletes one personal tool. The delete choice comes from the constructor flag,
 * not from the tool object. For a delete, Validate checks that the tool exists and is not in
 * process. Otherwise it checks only the tool's own fields. ManageUpdate reads the stored tool into
 * mPrevious before writing, and LogChanges passes that, the flag and the update to the change
 * logger.
 */
using Database.ChangeLogging;
using Database.Constants;
using Database.Getters;
using Database.Update;
using Database.Validators;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class PersonalToolUpdater : IDbUpdateManager
    {
        #region Members

        private readonly WcfPersonalTool mUpdate;
        private readonly bool mIsDeleting;
        private WcfPersonalTool mPrevious;
        #endregion

        #region Constructor

        public PersonalToolUpdater(WcfPersonalTool update, bool isDeleting)
        {
            mUpdate = update;
            mIsDeleting = isDeleting;
        }

        #endregion

        #region IDbUpdateManager
        public ConditionLocations ConditionLocation => ConditionLocations.ValidationErrors | ConditionLocations.UpdateBuilder | ConditionLocations.Updates;

        /// <summary>
        /// A new empty list is built on each read, so this updater never reports events, and
        /// anything a caller adds is dropped.
        /// </summary>
        public List<WcfEventLog> RecordedEvents => new List<WcfEventLog>();

        public string GetPreviousInfo()
        {
            return mPrevious?.LogInfo() ?? "(Empty)";
        }

        public string GetUpdateInfo()
        {
            if (mUpdate == null)
            {
                return "(Empty)";
            }
            StringBuilder builder = new StringBuilder();
            // Puts the delete flag first in the log text, e.g. "mIsDeleting = True", followed by
            // the tool's own log info.
            builder.AppendLine($"{nameof(mIsDeleting)} = {mIsDeleting}");
            builder.Append(mUpdate.LogInfo());

            return builder.ToString();
        }

        public string GetUpdateType()
        {
            return "PersonalToolUpdater";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return PersonalToolChangeLogger.LogChanges(mUpdate, mIsDeleting, mPrevious, logInfo);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            PersonalToolsDb dbt = new PersonalToolsDb(logInfo.DbConnection);
            // An id of zero or below is taken as a new tool and is not looked up, so mPrevious
            // stays null and the tool is added unless this is a delete.
            mPrevious = mUpdate.Id > 0 ? dbt.GetById(mUpdate.Id) : null;

            if (mIsDeleting)
            {
                // The delete runs whether or not a stored tool was found here; Validate is what
                // reports a missing tool.
                dbt.Delete(mUpdate);
            }
            else if (mPrevious == null)
            {
                dbt.Add(mUpdate);
            }
            else
            {
                dbt.Update(mUpdate);
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            if (mIsDeleting)
            {
                var dbt = new PersonalToolsDb(logInfo.DbConnection);

                // Deleting an id with no stored tool gives a single NotFound error, and the
                // in-process check is skipped.
                if (dbt.GetById(mUpdate.Id) == null)
                {
                    return new List<ValidationError>
                    {
                        new ValidationError(mUpdate.Id, ValidationErrorTypes.NotFound)
                    };
                }
                // A tool that is currently in process blocks the delete; the error carries that
                // in-process record's id as text.
                var toolInProcess = new WcfToolInProcessGetter(logInfo.DbConnection).GetByPersonalToolId(mUpdate.Id);
                if (toolInProcess != null)
                {
                    return new List<ValidationError>
                    {
                        new ValidationError(mUpdate.Id, ValidationErrorTypes.AlreadyTaken, FieldTypes.nUnknown, toolInProcess.Id.ToString(), GUIStrings.PersonalToolCantDeleteInProcess)
                    };
                }
                return new List<ValidationError>();
            }
            // Adds and updates skip the database checks; only the tool's own fields are validated.
            return WcfPersonalToolValidator.Validate(mUpdate);
        }

        #endregion
    }
}
