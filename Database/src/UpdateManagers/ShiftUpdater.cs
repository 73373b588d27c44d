/*
 * Applies one incoming shift record to the database as an update manager. ManageUpdate loads the
 * stored row with the same Id into mPreviousItem. It then adds, deletes or updates that row
 * depending on whether the row exists and on the Delete flag. LogChanges and GetPreviousInfo
 * compare against that stored copy, so they are meaningful only after ManageUpdate has run.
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
    public class ShiftUpdater : IDbUpdateManager
    {
        private readonly WcfShift mUpdate;
        /// <summary>
        /// Stays null until ManageUpdate runs, and also when no stored row has the incoming Id.
        /// </summary>
        private WcfShift          mPreviousItem;
        readonly  bool            mUseDbIdentity;

        public ConditionLocations                  ConditionLocation { get; } = ConditionLocations.Shift;
        public List<WcfEventLog>                   RecordedEvents    { get; } = new List<WcfEventLog>();
        public ShiftUpdater(WcfShift update,
                            bool     useDbIdentity = false)
        {
            mUpdate               = update;
            mUseDbIdentity        = useDbIdentity;
        }
        public string GetUpdateType()
        {
            return nameof( ShiftUpdater );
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
            return ShiftChangeLogger.LogChanges( mUpdate , mPreviousItem , logInfo );
        }
        public List<ValidationError> Validate( LogInfo logInfo )
        {
            return WcfShiftValidator.Validate( mUpdate , 
                                               logInfo.DbConnection ,
                                               mUseDbIdentity      );
        }
        public void ManageUpdate( LogInfo logInfo )
        {
            // With database identity the ShiftsDb is built from the whole logInfo; otherwise it
            // gets only the connection and the identity flag.
            var shifs = mUseDbIdentity ? new ShiftsDb( logInfo ) : new ShiftsDb( logInfo.DbConnection , mUseDbIdentity );
            // Without database identity, the incoming Id and Name are passed so that unique fields
            // held by other ids are cleared before this row is written.
            if( ! mUseDbIdentity )
            {
                shifs.ClearUniqueFieldsNotAssignedToId( mUpdate.Id , mUpdate.Name );
            }
            mPreviousItem = new WcfShiftGetter( logInfo.DbConnection , null , null ).GetByPrimaryKey( mUpdate.Id );
            if( mPreviousItem is null )
            {
                // Deleting a missing shift throws when ids come from the database and is silently
                // skipped otherwise.
                if( mUpdate.Delete )
                {
                    if( mUseDbIdentity )
                    {
                        throw new ArgumentException( $"Cannot delete non-existing shift id {mUpdate.Id}" );
                    }
                    return;
                }
                shifs.Add( mUpdate );
                return;
            }
            if( mUpdate.Delete )
            {
                // Before the row is removed, employees on this shift are swapped to null, and the
                // resulting events are kept in RecordedEvents.
                RecordedEvents.AddRange( shifs.SwapShiftForAllEmployees( mUpdate.Id , null ) );
                shifs.Delete( mUpdate );
                return;
            }
            // An existing shift keeps its name; any other difference goes through Update.
            if( mPreviousItem.Name != mUpdate.Name )
            {
                throw new ArgumentException( $"Cannot change name for shift id {mUpdate.Id}" );
            }
            shifs.Update( mUpdate );
        }
    }
}
