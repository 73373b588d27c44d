/*
 * Records a tool host session once. ManageUpdate looks the session up by location and session id
 * and adds it only when it is missing, so sending the same session twice leaves one row.
 * Validation, change logging and the previous info are all empty, so this updater compares and
 * logs nothing.
 */
using Common;
using Database.ChangeLogging;
using Database.Update;
using Database.Validators;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class SessionUpdater : IDbUpdateManager
    {
        #region Members

        private WcfSession mUpdate;
        /// <summary>
        /// ValidationErrors is left out of these flags, and Validate reports nothing anyway.
        /// </summary>
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.Updates | ConditionLocations.UpdateController | ConditionLocations.UpdateBuilder;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public SessionUpdater(WcfSession update)
        {
            mUpdate = update;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "SessionUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            // No stored session is kept, so there is never a previous item to show.
            return "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return new List<WcfEventLog>();
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return new List<ValidationError>(0);
        }

        //Service Side Only
        public void ManageUpdate(LogInfo logInfo)
        {
            SessionDb db = new SessionDb(logInfo.DbConnection);
            // The location id and the session id together identify a session.
            WcfSession session = db.GetFromIndex(mUpdate.LocationID, mUpdate.SessionID);
            if (session != null) //already logged; this could happen on reconnect since we don't necessarily erase the tool host session list when okay to use tools
            {
                // An existing session is left as stored, so any fields that differ in the repeated
                // update are dropped.
                return;
            }
            db.Add(mUpdate);
        }

        #endregion
    }
}
