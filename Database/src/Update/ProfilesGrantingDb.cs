/*
 * Stores and reads pairs saying which profile may grant which other profile, with each row holding
 * a GrantingProfileId and a TargetProfileId. The class gets its connection at construction, and
 * every method runs its SQL on that same connection. Rows come in through a bulk insert of many
 * pairs, or through a full replacement of one granting profile's target set, which goes through a
 * temporary table. Reads turn each row into a WcfProfileGranting object. One query instead works
 * out, through location ancestry and group membership, which profiles an employee may hand out at
 * a location.
 */
using Common.Constants;
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System.Data;
using System.Data.SqlClient;
using ToolControlSystem.Interfaces;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.LocalizedText;

namespace Database.Update
{
    /// <summary>
    /// Bulk-capable updater for the profile-granting table; holds no state beyond the connection.
    /// </summary>
    public class ProfilesGrantingDb : IDbUpdaterBulk<WcfProfileGranting>
    {
        private readonly DbConnection mDbConnection;

        public ProfilesGrantingDb(DbConnection dbConnection) 
        {
            mDbConnection = dbConnection;
        }

        #region Interface Methods

        /// <summary>
        /// Copies every pair into a two-column DataTable and hands it to one bulk insert instead of
        /// issuing an INSERT per row; an empty list yields an empty table.
        /// </summary>
        public void Add(List<WcfProfileGranting> grantList) 
        {
            using(DataTable dt = new DataTable())
            {
                dt.Columns.Add(DatabaseStrings.GrantingProfileId, typeof(int));
                dt.Columns.Add(DatabaseStrings.TargetProfileId, typeof(int));

                for (int i = 0; i < grantList.Count; i++)
                {
                    dt.Rows.Add(
                        grantList[i].GrantingProfileId,
                        grantList[i].TargetProfileId
                        );
                }

                DalFactory.BulkInsert(this.mDbConnection, DatabaseStrings.TableName_ProfilesGranting, dt);
            }
        }

        #endregion

        #region Custom Methods

        /// <summary>
        /// Makes the stored targets of one granting profile equal to the TargetProfileIds in
        /// grants. The steps must run in this order on one connection: create the temp table, fill
        /// it, merge or replace, then drop it. Example: master 5 holds targets 2 and 3 and grants
        /// carries 3 and 4; afterwards it holds 3 and 4. An empty grants array leaves the master
        /// with no targets.
        /// </summary>
        public void UpdateProfilesGrantingForMaster(int masterProfileId, WcfProfileGranting[] grants) 
        {
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add(DatabaseStrings.TargetProfileId, typeof(int));

                foreach (var wcfProfilesGranting in grants)
                {
                    dt.Rows.Add(wcfProfilesGranting.TargetProfileId);
                }

                // The temp table must exist before the bulk insert below can fill it, and it is
                // created under the same name that the later queries and the DROP use.
                using(DbCommand createTmpTableCommand = DalFactory.GetDbCommand(String.Format(@"
                {0}{1}
                (
                    {2}  int
                );                
            ", DalFactory.CREATE_TEMP_TABLE, DatabaseStrings.TempProfilesGrantingName, DatabaseStrings.TargetProfileId),
                mDbConnection))
                {
                    createTmpTableCommand.ExecuteNonQuery();
                }

                // The bulk insert targets the prefixed temp-table name, matching the table created
                // just above.
                DalFactory.BulkInsert(mDbConnection, DalFactory.TEMP_TABLE_PREFIX + DatabaseStrings.TempProfilesGrantingName, dt);       
            }

            // Picks between a single MERGE statement and a plain delete-then-insert, depending on
            // whether the database layer reports MERGE support.
            if (DalFactory.SupportsMerge)
            {
                // For master 5, a source target 4 that has no (5,4) row is inserted, and an
                // existing (5,2) row with no source match is deleted. The extra
                // pg.GrantingProfileId condition on the delete keeps rows of other granting
                // profiles from being removed.
                var queryString = String.Format(@"
                MERGE {0} AS pg
                USING
                (SELECT * FROM #{1}) AS Source
                    ON (pg.{2} = Source.{2} AND pg.{3} = @masterProfileId)
                    WHEN NOT MATCHED BY TARGET THEN
                    INSERT ({3}, {2})
                    VALUES (@masterProfileId, Source.{2})
                    WHEN NOT MATCHED BY SOURCE AND pg.{3} = @masterProfileId THEN DELETE;", 
                DatabaseStrings.TableName_ProfilesGranting, 
                DatabaseStrings.TempProfilesGrantingName, 
                DatabaseStrings.TargetProfileId, 
                DatabaseStrings.GrantingProfileId);

                using (DbCommand mergeCmd = DalFactory.GetDbCommand(queryString, mDbConnection))
                {
                    mergeCmd.Parameters.Add(DalFactory.GetDbParameter("@masterProfileId", SqlDbType.Int, masterProfileId));

                    //Execute
                    mergeCmd.ExecuteNonQuery();
                }
            }
            else 
            {
                // Fallback path: deletes every row of the master, then reinserts one row per
                // temp-table target. For the example above, rows (5,2) and (5,3) go and (5,3) and
                // (5,4) are written back.
                var deleteString = String.Format(
                    @"DELETE FROM {0} WHERE GrantingProfileId = @masterProfileId;
                    INSERT INTO {0} ({1}, {2})
                        SELECT @masterProfileId, {2} FROM {3};",
                    DatabaseStrings.TableName_ProfilesGranting,
                    DatabaseStrings.GrantingProfileId,
                    DatabaseStrings.TargetProfileId,
                    DatabaseStrings.TempProfilesGrantingName);

                using (DbCommand updateCmd = DalFactory.GetDbCommand(deleteString, mDbConnection))
                {
                    updateCmd.Parameters.Add(DalFactory.GetDbParameter("@masterProfileId", SqlDbType.Int, masterProfileId));

                    //Execute
                    updateCmd.ExecuteNonQuery();
                }
            }

            // Drops the temp table at the end so a later call can create it again under the same
            // name.
            using (DbCommand cmd = DalFactory.GetDbCommand("DROP TABLE " + DalFactory.TEMP_TABLE_PREFIX + DatabaseStrings.TempProfilesGrantingName + ";",
                mDbConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every pair in which the profile appears on either side, both as granter and as
        /// target.
        /// </summary>
        public void RemoveAllProfilesGranting(int targetProfileId) 
        {
            using (DbCommand cmd = DalFactory.GetDbCommand(String.Format("DELETE FROM {0} WHERE {1} = @targetProfileId OR {2} = @targetProfileId", DatabaseStrings.TableName_ProfilesGranting, DatabaseStrings.GrantingProfileId, DatabaseStrings.TargetProfileId),
                mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@targetProfileId", SqlDbType.Int, targetProfileId));

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every pair in the table; the list is empty when the table has no rows.
        /// </summary>
        public List<WcfProfileGranting> GetProfilesGrantingList() 
        {
            var queryString = "SELECT * FROM " + DatabaseStrings.TableName_ProfilesGranting;

            using (DbCommand cmd = DalFactory.GetDbCommand(queryString, mDbConnection)) 
            {
                var returnList = new List<WcfProfileGranting>();

                //Execute query
                using (DbDataReader dr = cmd.ExecuteReader()) 
                {
                    while (dr.Read())
                    {
                        returnList.Add(ExtractFromDataReader(dr));
                    }
                }

                return returnList;
            }

        }

        /// <summary>
        /// Returns only the pairs whose granting side equals profileId.
        /// </summary>
        public List<WcfProfileGranting> GetProfilesGrantingForId(int profileId)
        {
            var queryString = "SELECT * FROM " + DatabaseStrings.TableName_ProfilesGranting + " WHERE GrantingProfileId = @profileId";

            using (DbCommand cmd = DalFactory.GetDbCommand(queryString, mDbConnection))
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@profileId", SqlDbType.Int, profileId));

                var returnList = new List<WcfProfileGranting>();

                //Execute query
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        returnList.Add(ExtractFromDataReader(dr));
                    }
                }

                return returnList;
            }

        }

        /// <summary>
        /// Joins each pair to the Profiles row of its target and keeps only pairs whose target
        /// profile has a nonzero Protected value.
        /// </summary>
        public List<WcfProfileGranting> GetProtectedProfilesGranting(int profileId) 
        {
            var queryString = @"SELECT pg.* FROM " + DatabaseStrings.TableName_ProfilesGranting + @" pg INNER JOIN ";
            queryString += DatabaseStrings.TableName_Profiles + " p ON p.Id = pg." + DatabaseStrings.TargetProfileId;
            queryString += "\r\nWHERE GrantingProfileId = @profileId AND p.Protected <> 0";

            using (DbCommand cmd = DalFactory.GetDbCommand(queryString, mDbConnection)) 
            {
                cmd.Parameters.Add(DalFactory.GetDbParameter("@profileId", SqlDbType.Int, profileId));

                var returnList = new List<WcfProfileGranting>();

                //Execute query
                using (DbDataReader dr = cmd.ExecuteReader()) 
                {
                    while (dr.Read())
                    {
                        returnList.Add(ExtractFromDataReader(dr));
                    }
                }

                return returnList;
            }
        }

        /// <summary>
        /// Returns the profiles this employee may grant at this location. The entry (-1, "(Clear)")
        /// always comes first, so the list is never empty.
        /// </summary>
        public List<NameId> GetProfilesGrantableByEmployeeAtLocation(int employeeId, int locationId) 
        {
            var associatedEmployeeId = employeeId;
            var associatedLocationId = locationId;

            // HeldProfiles gathers the profiles assigned to the employee at the location or at any
            // of its ancestors in the closure table, either directly or through groups. UNION
            // drops duplicates across the two routes. DISTINCT makes a target reachable from two
            // held profiles appear once. There is no ORDER BY, so rows after the first come in
            // database order.
            string commandString = @"SELECT fp.Id, fp.Name FROM
(
  SELECT DISTINCT pg.TargetProfileId FROM
  (
    /* Gets profiles assigned through locations */
    SELECT P.Id
    FROM LocationsClosure tree
      INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
      INNER JOIN Profiles P ON elp.ProfileId = P.ID
    WHERE tree.Descendant = @targetLocationId AND elp.EmployeeId = @targetEmployeeId

    UNION

    /* Gets profiles assigned through groups */
    SELECT P.Id
    FROM LocationsClosure tree
       INNER JOIN Groups_Locations_Profiles glp ON tree.Ancestor = glp.LocationId
       INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
       INNER JOIN Profiles p ON p.ID = glp.ProfileId
    WHERE tree.Descendant = @targetLocationId AND eg.EmployeeId = @targetEmployeeId
  ) AS HeldProfiles

  INNER JOIN ProfilesGranting pg ON pg.GrantingProfileId = HeldProfiles.Id
) AS GrantableIds
  INNER JOIN Profiles AS fp ON GrantableIds.TargetProfileId = fp.ID";

            using (DbCommand cmd = DalFactory.GetDbCommand(commandString, mDbConnection)) 
            {
                //Parameters
                cmd.Parameters.Add(DalFactory.GetDbParameter("@targetEmployeeId", SqlDbType.Int, associatedEmployeeId));
                cmd.Parameters.Add(DalFactory.GetDbParameter("@targetLocationId", SqlDbType.Int, associatedLocationId));

                var resultantProfiles = new List<NameId>();

                /*Add None Option value*/
                resultantProfiles.Add(new NameId(-1, "(" + GUIStrings.Clear + ")"));

                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Reads by position, column 0 as Id and column 1 as Name, matching the
                        // order of the outer SELECT list.
                        resultantProfiles.Add(new NameId(Convert.ToInt32(dr[0]), Convert.ToString(dr[1])));
                    }
                }

                return resultantProfiles;
            }
        }

        #endregion

        #region Helper Functions
        /// <summary>
        /// Reads both ids by column name, so the column order that SELECT * returns does not
        /// matter.
        /// </summary>
        private static WcfProfileGranting ExtractFromDataReader(DbDataReader dr)
        {
            var returnProfilesGranting = new WcfProfileGranting();

            returnProfilesGranting.GrantingProfileId = Convert.ToInt32(dr[DatabaseStrings.GrantingProfileId]);
            returnProfilesGranting.TargetProfileId = Convert.ToInt32(dr[DatabaseStrings.TargetProfileId]);

            return returnProfilesGranting;
        }

        #endregion
    }
}
