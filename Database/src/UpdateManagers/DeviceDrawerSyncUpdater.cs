/*
 * Rebuilds the pockets, tool placements and pallets of one drawer at one device location from a
 * sync payload. ManageUpdate first clears the pocket of every tool in that drawer and deletes its
 * pallets. It then walks the payload's pockets, adding any missing ROI, adding or updating the
 * pocket and pointing the named tool at it. Stored pockets the payload did not match are deleted,
 * the payload's pallets are added, and on the service database the payload is written to the debug
 * log. No previous state is kept, and validation and change logging return empty lists.
 */
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Class to manage updating tool locations to a new device
    /// </summary>
    public class DeviceDrawerSyncUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ServiceDrawerSyncUpdate;

        /// <summary>
        /// Get the list of recorded events.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        /// <summary>
        /// Payload for one drawer; ManageUpdate changes it in place, rewriting pocket ROI IDs and,
        /// on the service database, pallet pocket IDs.
        /// </summary>
        private readonly WcfDeviceDrawerSyncInfo mUpdate;
        /// <summary>
        /// Passed to RoiDb and PocketsDb, and gates both the pallet ID translation and the debug
        /// log.
        /// </summary>
        private readonly bool mIsServiceDb;

        public DeviceDrawerSyncUpdater(WcfDeviceDrawerSyncInfo update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetPreviousInfo()
        {
            return string.Empty;
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "null";
        }


        public string GetUpdateType()
        {
            return nameof(DeviceDrawerSyncUpdater);
        }
        /// <summary>
        /// Log all pertinent changes from this update.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // RecordedEvents is never filled here either, so this updater produces no event logs.
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Both SQL statements run before the pocket loop, so any tool this drawer held before the
        /// sync keeps a pocket only if the payload names it in LocalToolID.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            //find pockets in drawer
            using (var dbCommand = DalFactory.GetDbCommand(
                    @"UPDATE Tools SET PocketID = NULL
                WHERE ID IN (
                    SELECT t2.ID FROM Tools t2
                    INNER JOIN Pockets p ON t2.PocketID = p.ID
                    WHERE p.LocationID = @targetLocationID AND p.Drawer = @targetDrawer
                )", logInfo.DbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetLocationID", System.Data.SqlDbType.Int, mUpdate.DeviceLocationID));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetDrawer", System.Data.SqlDbType.Int, mUpdate.Drawer));

                dbCommand.ExecuteNonQuery();
            }

            // Deletes pallets whose pallet pocket lies in this drawer; pallets come back only
            // through PalletInfo below, so a null PalletInfo leaves none there.
            using (var dbCommand = DalFactory.GetDbCommand(
                    @"DELETE FROM Pallets
            WHERE PalletPocketID IN (
            SELECT PalletPocketID FROM Pallets pall
            INNER JOIN Pockets pock ON pock.ID = pall.PalletPocketID
            WHERE pock.LocationID = @targetLocationID AND pock.Drawer = @targetDrawer)", logInfo.DbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetLocationID", System.Data.SqlDbType.Int, mUpdate.DeviceLocationID));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetDrawer", System.Data.SqlDbType.Int, mUpdate.Drawer));

                dbCommand.ExecuteNonQuery();
            }

            var wcfRoiGetter = new WcfRoiGetter(logInfo.DbConnection);
            var roiDb = new RoiDb(logInfo.DbConnection, mIsServiceDb);
            var pocketDb = new PocketsDb(logInfo.DbConnection, mIsServiceDb);
            var pocketGetter = new WcfPocketGetter(logInfo.DbConnection);

            // Stored pockets of the drawer; each one matched by the payload is removed from this
            // list, and whatever remains is deleted after the loop.
            var oldPockets = pocketGetter.FilterByDrawerAndDeviceLocation(mUpdate.Drawer, mUpdate.DeviceLocationID);


            // Pallets whose ID was already rewritten, compared by reference, so each field is
            // translated at most once. Example: local pocket 3 becomes 12, and a later payload
            // pocket with local ID 12 leaves that pallet alone.
            var translatedPalletPockets = new List<object>();
            var translatedToolPockets = new List<object>();
            foreach (var pocketInfo in mUpdate.PocketInfo)
            {
                //make sure the client ROI is added
                if (wcfRoiGetter.GetByPrimaryKey(pocketInfo.LocalRoiID) == null)
                {
                    // The payload's ROI is added when its local ID is not stored, and the pocket
                    // then takes the ID the ROI carries after Add.
                    roiDb.Add(pocketInfo.Roi);
                    pocketInfo.Pocket.ROIID = pocketInfo.Roi.ID;
                }

                //see if pocket already exists
                var previous = oldPockets.FirstOrDefault(edp => edp.ID == pocketInfo.LocalPocketID);

                if (previous == null)
                {
                    //add
                    pocketDb.Add(pocketInfo.Pocket);

                    // Pallet IDs are translated only on the service database; elsewhere pallets
                    // are added later with their IDs unchanged.
                    if (mUpdate.PalletInfo != null && mIsServiceDb)
                    {
                        // translate pallet pocket ids as well
                        foreach (var pallet in mUpdate.PalletInfo)
                        {
                            if (pallet.PalletPocketID == pocketInfo.LocalPocketID && !translatedPalletPockets.Any(p => ReferenceEquals(p, pallet)))
                            {
                                // Uses the pocket ID read after Add, replacing the local ID the
                                // client sent.
                                pallet.PalletPocketID = pocketInfo.Pocket.ID;
                                translatedPalletPockets.Add(pallet);
                            }
                            if (pallet.ToolPocketID == pocketInfo.LocalPocketID && !translatedToolPockets.Any(p => ReferenceEquals(p, pallet)))
                            {
                                pallet.ToolPocketID = pocketInfo.Pocket.ID;
                                translatedToolPockets.Add(pallet);
                            }
                        }
                    }
                }
                else
                {
                    //update
                    pocketDb.Update(pocketInfo.Pocket);
                    oldPockets.Remove(previous);
                }

                //update tool's pocket ids
                using (var dbCommand = DalFactory.GetDbCommand(
                    @"UPDATE Tools SET PocketID = @newPocketId WHERE ID = @targetId", logInfo.DbConnection))
                {
                    // Runs for added and updated pockets alike, placing the payload's tool in the
                    // pocket ID now stored.
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newPocketId", System.Data.SqlDbType.Int, pocketInfo.Pocket.ID));
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@targetId", System.Data.SqlDbType.Int, pocketInfo.LocalToolID));

                    dbCommand.ExecuteNonQuery();
                }
            }

            //delete left over pockets
            foreach (var item in oldPockets)
            {
                pocketDb.Delete(item.ID);
            }


            //add pallets
            if (mUpdate.PalletInfo != null)
            {
                var palletDb = new PalletsDb(logInfo.DbConnection);
                foreach (var pallet in mUpdate.PalletInfo)
                {
                    palletDb.Add(pallet);
                }
            }

            if (mIsServiceDb)
            {
                var dbgLogResult = new System.Text.StringBuilder();
                // An empty pocket list logs a single "No pockets" line; pallet lines follow the
                // pocket lines.
                if (mUpdate.PocketInfo.Count == 0)
                {
                    dbgLogResult.AppendLine("No pockets");
                }
                else
                {
                    foreach (var item in mUpdate.PocketInfo)
                    {
                        dbgLogResult.AppendLine(item.LogInfo());
                    }
                }
                if (mUpdate.PalletInfo != null)
                {
                    foreach (var item in mUpdate.PalletInfo)
                    {
                        dbgLogResult.AppendLine(item.LogInfo());
                    }
                }
                Common.Log.Write(dbgLogResult);
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            //no validation for now
            return new List<ValidationError>(0);
        }
    }
}
