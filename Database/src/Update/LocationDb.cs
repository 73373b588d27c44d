/*
 * Persists locations and their tags through single and bulk inserts, and through updates that keep
 * a location's tag row in step. Helpers clear conflicting tags, customer IDs and template
 * references. Other queries find the lowest unused location ID, list the locations an employee can
 * reach under a profile permission, and check whether an active location of a type exists. Each
 * method builds and runs its own command on the shared connection, and tags live in a separate
 * Tags table keyed by LocationID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class LocationDb : IDbUpdaterFull<WcfLocation>, IDbUpdaterBulk<WcfLocation>
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// Same meaning as in the single-row Add: true lets the database choose IDs, false inserts
        /// location.Id.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public LocationDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// Sends all locations in one bulk insert, then their tags in a second; locations go first
        /// because tag rows carry the location's Id. Each item's Id is inserted as is, in either ID
        /// mode.
        /// </summary>
        public void Add(List<WcfLocation> locs)
        {

            using (DataTable locDt = new DataTable())
            {
                locDt.Columns.Add("ID", typeof(int));
                locDt.Columns.Add("Deactivated", typeof(bool));
                locDt.Columns.Add("CustomerID", typeof(string));
                locDt.Columns.Add("Name", typeof(string));
                locDt.Columns.Add("TemplateID", typeof(int));
                locDt.Columns.Add("LocationType", typeof(int));
                locDt.Columns.Add("Notes", typeof(string));

                using (DataTable tagDt = new DataTable())
                {
                    tagDt.Columns.Add("Tag", typeof(string));
                    tagDt.Columns.Add("ToolID", typeof(int));
                    tagDt.Columns.Add("LocationID", typeof(int));
                    tagDt.Columns.Add("MasterToolID", typeof(int));

                    for (int i = 0; i < locs.Count; i++) {
                        locDt.Rows.Add(
                            locs[i].Id,
                            locs[i].Deactivated, 
                            locs[i].CustomerId, 
                            locs[i].Name, 
                            locs[i].TemplateId, 
                            (int)locs[i].LocationType, 
                            locs[i].Notes);

                        if (locs[i].Tag != null){
                            // Location tags have no tool, so ToolID and MasterToolID are null.
                            tagDt.Rows.Add(locs[i].Tag, null, locs[i].Id, null);
                        }
                    }
                    DalFactory.BulkInsert(mDbConnection, "Locations", locDt);
                    // Skips the Tags bulk insert when no location has a tag.
                    if (tagDt.Rows.Count > 0)
                    {
                        DalFactory.BulkInsert(mDbConnection, "Tags", tagDt);
                    }
                }
            }
        }

        public void Add(WcfLocation location)
        {
            // One batch inserts the location and, if it has a tag, its tag row. In identity mode
            // the new ID is captured into a table variable and copied to @locationId so the tag
            // insert can reference it. The final SELECT then returns the ID as the batch's scalar
            // result. In caller-ID mode both inserts use @id.
            using (DbCommand command = DalFactory.GetDbCommand(
            @"
            " + (mUseIdentityPK ? @"
                DECLARE @locationId int
                DECLARE @table table (id int)
            " : String.Empty) + @"

            INSERT INTO Locations
            (
                " + (mUseIdentityPK ? String.Empty : @"ID, ") + @"
                Deactivated,
                CustomerID,
                Name,
                TemplateID,
                LocationType,
                Notes
            )

            " + (mUseIdentityPK ? @"
            OUTPUT INSERTED.ID into @table
            " : String.Empty) + @"

            VALUES
            (
                " + (mUseIdentityPK ? String.Empty : @"@id, ") + @"
                @deactivated,
                @customerId,
                @name,
                @templateId,
                @locationType,
                @notes
            );

            " + (mUseIdentityPK ? @"
            SELECT @locationId = id from @table;
            " : String.Empty) + @"

            " + (location.Tag != null ? @"
                    INSERT INTO Tags
                    (
                        Tag,
                        LocationID
                    )
                    VALUES
                    (
                        @tag,
                        " + (mUseIdentityPK ? @"@locationId" : @"@id") + @" 
                    );
            " : String.Empty) + @"

            " + (mUseIdentityPK ? @"
            SELECT id from @table;
            " : String.Empty) + @"

            ", mDbConnection)
            )
            {
                AddParams(command, location);
                if (!mUseIdentityPK)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, location.Id));
                    command.ExecuteNonQuery();
                }
                else
                {
                    // Reads the ID returned by the final SELECT into the passed object.
                    location.Id = (int)command.ExecuteScalar();
                }
            }
        }

        public void Update(WcfLocation location)
        {
            // The tag part depends on location.Tag. A null tag deletes the location's tag rows.
            // Otherwise existing rows get the new text, and a row is inserted only if none exists,
            // so a location that had no tag gains one.
            using (DbCommand command = DalFactory.GetDbCommand(
            @"UPDATE Locations
                SET
                    Deactivated = @deactivated,
                    CustomerID = @customerId,
                    Name = @name,
                    TemplateID = @templateId,
                    LocationType = @locationType,
                    Notes = @notes
                    
                WHERE Locations.ID = @targetId;

                " + (location.Tag == null ? @"
                    DELETE FROM Tags WHERE LocationID=@targetId;
                " : @"
                    UPDATE Tags 
                    SET
                        Tag = @tag
                    WHERE LocationID=@targetId;

                    INSERT INTO Tags
                    (
                        Tag,
                        LocationID
                    )
                    SELECT @tag, @targetId
                    WHERE NOT EXISTS (
                        SELECT 1 FROM Tags
                        WHERE LocationID=@targetId);
                ") + @"
            ", mDbConnection)
            )
            {
                AddParams(command, location);
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, location.Id));
                command.ExecuteNonQuery();
            }
        }

        private void AddParams(DbCommand command, WcfLocation location)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@deactivated", SqlDbType.Bit, location.Deactivated));
            command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, location.CustomerId == null ? DBNull.Value : (object)location.CustomerId));
            command.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, location.Name));
            command.Parameters.Add(DalFactory.GetDbParameter("@templateId", SqlDbType.Int, location.TemplateId.HasValue ? (object)location.TemplateId.GetValueOrDefault() : DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@locationType", SqlDbType.Int, (int)location.LocationType));
            command.Parameters.Add(DalFactory.GetDbParameter("@notes", SqlDbType.NVarChar, location.Notes == null ? DBNull.Value : (object)location.Notes));
            command.Parameters.Add(DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, location.Tag == null ? DBNull.Value : (object)location.Tag));
        }

        /// <summary>
        /// Can affect any number of locations, including none; the locations themselves are kept.
        /// </summary>
        public void ClearTemplateFromAllLocations(int templateId)
        {
            using (DbCommand command = DalFactory.GetDbCommand(
            @"UPDATE Locations SET TemplateID = NULL WHERE TemplateID = @targetTemplateId", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetTemplateId", SqlDbType.Int, templateId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes every row with this tag text that doesn't belong to the given location,
        /// including rows with a null LocationID, so afterwards only locationId may hold it. A null
        /// tag returns early without a query.
        /// </summary>
        public void ClearTagNotAssignedToLocation(int locationId, string tag)
        {
            if (tag == null)
            {
                return;
            }

            using (DbCommand command = DalFactory.GetDbCommand(
            @"DELETE FROM Tags Where Tag = @targetTag AND (LocationID IS NULL OR LocationID <> @locationId)", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
                command.Parameters.Add(DalFactory.GetDbParameter("@targetTag", SqlDbType.NVarChar, tag == null ? DBNull.Value : (object)tag));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clears CustomerId on every other location holding customerId, so only location id can
        /// keep that value. A null customerId does nothing.
        /// </summary>
        public void ClearUniqueFieldsNotAssignedToId(int id, string customerId)
        {
            if (customerId == null)
            {
                return;
            }

            using (DbCommand command = DalFactory.GetDbCommand(
            @"UPDATE Locations SET CustomerId = NULL WHERE CustomerId = @customerId AND ID <> @id", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId == null ? DBNull.Value : (object)customerId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the lowest free ID. When ID 1 is missing, including on an empty table where MIN
        /// gives NULL, the answer is 1. Otherwise the self-join finds IDs whose successor is absent
        /// and takes the smallest plus one: IDs 1,2,3,5 give candidates 3 and 5, so the result is
        /// 4.
        /// </summary>
        public int GetNextAvailableId()
        {
            using (DbCommand command = DalFactory.GetDbCommand(
            @"SELECT
    CASE(SELECT MIN(ID) FROM Locations WHERE ID = 1)
        WHEN 1 THEN
        (
            SELECT MIN(curr.id) + 1 FROM Locations as curr
            LEFT JOIN Locations as next on curr.id + 1 = next.id
            WHERE next.id is null
        )
        ELSE 1
    END", mDbConnection)
            )
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// An iterator: the query runs only when the result is enumerated, so the connection must
        /// be open then, and the reader and command are disposed when enumeration ends. Access
        /// comes from the employee's own profile assignments or from their groups' assignments,
        /// expanded through LocationsClosure to descendant locations; UNION drops duplicate rows.
        /// task is inserted by its enum name as a Profiles column, so a column of that name must
        /// exist.
        /// </summary>
        public IEnumerable<(int id, LocationTypes locationType)> GetLocationsWithPermission(int employeeId, Permissions task)
        {
            using (DbCommand command = DalFactory.GetDbCommand( //gets all locations within locations that employee task access
            $@"SELECT loc.*
    FROM LocationsClosure tree
    INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
    INNER JOIN Profiles P ON elp.ProfileId = P.ID
    INNER JOIN Locations loc ON loc.ID = tree.Descendant
    WHERE elp.EmployeeId = @employeeId AND p.{task} = 1

    UNION

    SELECT loc.*
    FROM LocationsClosure tree
    INNER JOIN Groups_Locations_Profiles glp ON tree.Ancestor = glp.LocationId
    INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
    INNER JOIN Profiles p ON p.ID = glp.ProfileId
    INNER JOIN Locations loc ON loc.ID = tree.Descendant
    WHERE eg.EmployeeId = @employeeId AND p.{task} = 1", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                using (DbDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Only Id and LocationType are read from each row, and any stored integer
                        // is cast into LocationTypes.
                        yield return (Convert.ToInt32(dr["Id"]), (LocationTypes)Convert.ToInt32(dr["LocationType"]));
                    }
                }
            }
        }

        public bool HasActiveLocationType(LocationTypes locationType)
        {
            using (DbCommand command = DalFactory.GetDbCommand(
                @"SELECT 1 FROM Locations
                    WHERE LocationType = @locationType AND Deactivated = 0", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationType", SqlDbType.Int, (int)locationType));
                // ExecuteScalar gives null when no row matches, so a single active location of the
                // type is enough to return true.
                bool result = command.ExecuteScalar() != null;
                return result;
            }
        }
    }
}
