/*
 * Applies an edit to an existing status type. ManageUpdate loads the stored row by Id into
 * mPreviousItem and throws if no row is found. Otherwise it passes both the incoming and the
 * stored copies to UpdateSpecial. No path here adds or deletes a row. LogChanges and
 * GetPreviousInfo rely on mPreviousItem, so they should follow ManageUpdate.
 */
using System;
using System.Collections.Generic;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
namespace Database.UpdateManagers
{
    public class StatusTypeUpdater : IDbUpdateManager
    {
        private WcfStatusType mUpdate;
        /// <summary>
        /// Null until ManageUpdate runs, so GetPreviousInfo returns "(Empty)" before then.
        /// </summary>
        private WcfStatusType mPreviousItem;
        private bool          mUseDbIdentity;

        public ConditionLocations                  ConditionLocation { get; } = ConditionLocations.StatusType;
        public List<WcfEventLog>                   RecordedEvents    { get; } = new List<WcfEventLog>();
        public StatusTypeUpdater(WcfStatusType update ,
                                    bool     useDbIdentity = false)
        {
            mUpdate               = update;
            mUseDbIdentity        = useDbIdentity;
        }
        public string GetUpdateType()
        {
            return nameof( StatusTypeUpdater );
        }
        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ??"(Empty)";
        }
        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ??"(Empty)";
        }
        public List<WcfEventLog> LogChanges( LogInfo logInfo )
        {
            return StatusTypeChangeLogger.LogChanges( mUpdate , mPreviousItem , logInfo );
        }
        public List<ValidationError> Validate( LogInfo logInfo )
        {
            return WcfStatusTypeValidator.Validate( mUpdate , 
                                               logInfo.DbConnection ,
                                               mUseDbIdentity      );
        }
        public void ManageUpdate( LogInfo logInfo )
        {
            var statusTypes = new StatusTypeDb( logInfo.DbConnection , mUseDbIdentity );
            // The lookup result is stored before the existence check. After a failed lookup the
            // field is still null, so the previous info reads "(Empty)".
            mPreviousItem = new WcfStatusTypeGetter( logInfo.DbConnection , null , null ).GetByPrimaryKey( mUpdate.Id );
            if( mPreviousItem is null )
            {
                throw new ArgumentException( $"Status type id {mUpdate.Id} was not retrieved from dB" );
            }
            // UpdateSpecial receives the stored copy as well as the update.
            statusTypes.UpdateSpecial( mUpdate , mPreviousItem );
        }
    }
}
