/*
 * Persists tools and their tag rows through SQL commands built on one shared connection, covering
 * inserts, updates, deletes and a few lookups. The two Add overloads and Update each write a Tools
 * row and keep the matching Tags row in step, and AddParams supplies the parameters that the
 * single-tool Add and Update share. The identity flag set in the constructor decides whether the
 * database or the caller provides each new tool ID. The other methods run focused single-statement
 * updates or reads against Tools, with some also joining Tags, MasterTools, IssuedTools,
 * ToolsParentChild and LocationsClosure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.DisplayClasses;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// Writes and queries Tools rows, and the Tags rows keyed to them by ToolID.
    /// </summary>
    public class ToolsDb: IDbUpdaterFull<WcfTool>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// When true, the single-tool Add leaves ID out of the insert and writes the
        /// database-generated ID back into the tool; when false, the caller's tool.ID is inserted
        /// as given.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public ToolsDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// Bulk inserts a batch of tools, then their tags. The ID column is always filled from each
        /// tool, whatever the identity flag says, so the caller's IDs must already be set.
        /// </summary>
        public void Add(List<WcfTool> tools)
        {
            using (var toolsTable = new DataTable())
            {
                // Column order must match the positional values passed to Rows.Add below, because
                // values are assigned by position rather than by name.
                toolsTable.Columns.Add("ID", typeof(int));
                toolsTable.Columns.Add("Deactivated", typeof(bool));
                toolsTable.Columns.Add("PocketID", typeof(int));
                toolsTable.Columns.Add("MasterToolID", typeof(int));
                toolsTable.Columns.Add("DefaultToolID", typeof(int));
                toolsTable.Columns.Add("HomeLocationID", typeof(int));
                toolsTable.Columns.Add("DeviceLocationID", typeof(int));
                toolsTable.Columns.Add("CustomerID", typeof(string));
                toolsTable.Columns.Add("SerialNumber", typeof(string));
                toolsTable.Columns.Add("User01", typeof(string));
                toolsTable.Columns.Add("User02", typeof(string));
                toolsTable.Columns.Add("Quantity", typeof(decimal));
                toolsTable.Columns.Add("QuantityThreshold", typeof(decimal));
                toolsTable.Columns.Add("ColorTag", typeof(int));

                using (var tagsTable = new DataTable())
                {
                    // Only Tag and ToolID are supplied for each row, so the LocationID and
                    // MasterToolID columns are left without values.
                    tagsTable.Columns.Add("Tag", typeof(string));
                    tagsTable.Columns.Add("ToolID", typeof(int));
                    tagsTable.Columns.Add("LocationID", typeof(int));
                    tagsTable.Columns.Add("MasterToolID", typeof(int));

                    for (var i = 0; i < tools.Count; ++i)
                    {
                        toolsTable.Rows.Add(
                            tools[i].ID,
                            tools[i].Deactivated,
                            tools[i].PocketID,
                            tools[i].MasterToolID,
                            tools[i].DefaultToolID,
                            tools[i].HomeLocationID,
                            tools[i].DeviceLocationID,
                            tools[i].CustomerID,
                            tools[i].SerialNumber,
                            tools[i].User01,
                            tools[i].User02,
                            tools[i].Quantity,
                            tools[i].QuantityThreshold,
                            tools[i].ColorTag
                            );

                        // A tool with a null Tag gets no Tags row, so an empty or all-untagged
                        // batch produces no tag rows.
                        if (tools[i].Tag != null)
                        {
                            tagsTable.Rows.Add(tools[i].Tag, tools[i].ID);
                        }
                    }

                    // Tools are inserted before Tags so each tag's ToolID refers to a tool row
                    // that already exists.
                    DalFactory.BulkInsert(mDbConnection, "Tools", toolsTable);

                    // Skips the second bulk insert when no tool in the batch had a tag.
                    if (tagsTable.Rows.Count > 0)
                    {
                        DalFactory.BulkInsert(mDbConnection, "Tags", tagsTable);
                    }
                }
            }
        }

        public void Add(WcfTool tool)
        {
            using (var command = DalFactory.GetDbCommand($@"

            {(mUseIdentityPK?@"
            DECLARE @toolId int
            DECLARE @table table (id int)
            ":string.Empty)}

            INSERT INTO Tools
            (
                {(mUseIdentityPK?string.Empty:@"ID, ")}
                Deactivated,
                PocketID,
                MasterToolID,
                DefaultToolID,
                HomeLocationID,
                DeviceLocationID,
                CustomerID,
                SerialNumber,
                User01,
                User02,
                Quantity,
                QuantityThreshold,
                ColorTag
            )
            {(mUseIdentityPK?"OUTPUT INSERTED.ID into @table":string.Empty)}
            VALUES
            (
                {(mUseIdentityPK ? string.Empty : "@id, ")}
                @Deactivated,
                @PocketID,
                @MasterToolID,
                @DefaultToolID,
                @HomeLocationID,
                @DeviceLocationID,
                @CustomerID,
                @SerialNumber,
                @User01,
                @User02,
                @Quantity,
                @QuantityThreshold,
                @ColorTag
            );
            {(mUseIdentityPK ? "SELECT @toolId = id from @table;" : string.Empty)}

            {(tool.Tag != null ? @"
                INSERT INTO Tags
                (
                    Tag,
                    ToolId
                )
                VALUES
                (
                    @tag,
                    " + (mUseIdentityPK ? "@toolId" : "@id") + @"
                )
            " : string.Empty)}

            {(mUseIdentityPK ?"SELECT id from @table;" : string.Empty)}

            ", mDbConnection))
            {
                // Always adds @tag even when the SQL has no tag insert; only @id is added
                // separately, and only in the non-identity branch.
                AddParams(command,tool);

                if (!mUseIdentityPK)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, tool.ID));
                    command.ExecuteNonQuery();
                }
                else
                {
                    // Writes the generated ID back into the caller's object, so the tool can be
                    // used as persisted right after Add returns.
                    tool.ID = (int)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Shared by Add and Update. Nullable values and null strings are sent as DBNull so the
        /// columns store SQL NULL. MasterToolID, DefaultToolID, HomeLocationID, DeviceLocationID
        /// and Quantity are passed as they are.
        /// </summary>
        private void AddParams(DbCommand command, WcfTool tool)
        {
            command.Parameters.Add(DalFactory.GetDbParameter(@"@Deactivated", SqlDbType.Bit, tool.Deactivated));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@PocketID", SqlDbType.Int, tool.PocketID.HasValue == false ? DBNull.Value : (object)tool.PocketID));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@MasterToolID", SqlDbType.Int, tool.MasterToolID));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@DefaultToolID", SqlDbType.Int, tool.DefaultToolID));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@HomeLocationID", SqlDbType.Int, tool.HomeLocationID));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@DeviceLocationID", SqlDbType.Int, tool.DeviceLocationID));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@CustomerID", SqlDbType.NVarChar, tool.CustomerID ?? (object)DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@SerialNumber", SqlDbType.NVarChar, tool.SerialNumber ?? (object)DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@User01", SqlDbType.NVarChar, tool.User01 ?? (object)DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@User02", SqlDbType.NVarChar, tool.User02 ?? (object)DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@Quantity", SqlDbType.Decimal, tool.Quantity));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@QuantityThreshold", SqlDbType.Decimal, tool.QuantityThreshold.HasValue == false ? DBNull.Value : (object)tool.QuantityThreshold));
            command.Parameters.Add(DalFactory.GetDbParameter(@"@ColorTag", SqlDbType.Int, tool.ColorTag.HasValue == false ? DBNull.Value : (object)tool.ColorTag));
            command.Parameters.Add(DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, tool.Tag ?? (object)DBNull.Value));
        }

        /// <summary>
        /// Rewrites every Tools column for tool.ID and keeps the tag in step. A null Tag deletes
        /// the tool's Tags rows. Otherwise an existing row is updated and the INSERT ... WHERE NOT
        /// EXISTS adds one only if none exists. For example, a tool with no tag row given Tag "A"
        /// matches nothing in the UPDATE, so the INSERT creates the row.
        /// </summary>
        public void Update(WcfTool tool)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
                UPDATE Tools
                SET
                    Deactivated = @Deactivated,
                    PocketID = @PocketID,
                    MasterToolID = @MasterToolID,
                    DefaultToolID = @DefaultToolID,
                    HomeLocationID = @HomeLocationID,
                    DeviceLocationID = @DeviceLocationID,
                    CustomerID = @CustomerID,
                    SerialNumber = @SerialNumber,
                    User01 = @User01,
                    User02 = @User02,
                    Quantity = @Quantity,
                    QuantityThreshold = @QuantityThreshold,
                    ColorTag = @ColorTag
                    
                WHERE ID = @targetId;

            { (tool.Tag == null ? @"
                DELETE FROM Tags WHERE ToolID=@targetId;
            " : @"
                    UPDATE Tags 
                    SET
                        Tag = @tag
                    WHERE ToolID=@targetId;

                    INSERT INTO Tags
                    (
                        Tag,
                        ToolID
                    )
                    SELECT @tag, @targetId
                    WHERE NOT EXISTS(
                        SELECT 1 FROM Tags
                        WHERE ToolID=@targetId);
            ")}
            ", mDbConnection))
            {
                AddParams(command,tool);
                command.Parameters.Add(DalFactory.GetDbParameter(@"@targetId", SqlDbType.Int, tool.ID));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes only the Quantity column, leaving tags and other fields untouched.
        /// </summary>
        public void UpdateQuantity(int toolId,decimal quantity)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
                UPDATE Tools
                SET
                    Quantity = @Quantity 
                    
                WHERE ID = @targetId;
            ", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter(@"@Quantity", SqlDbType.Decimal, quantity));
                command.Parameters.Add(DalFactory.GetDbParameter(@"@targetId", SqlDbType.Int, toolId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null pocketId clears the tool's pocket by storing SQL NULL.
        /// </summary>
        public void UpdatePocket(int toolId, int? pocketId)
        {
            using (var command =
                DalFactory.GetDbCommand($@"UPDATE Tools SET PocketId = @pocketId WHERE ID = @targetId;",mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter(@"@pocketId", SqlDbType.Int, pocketId ?? (object)DBNull.Value ));
                command.Parameters.Add(DalFactory.GetDbParameter(@"@targetId", SqlDbType.Int, toolId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Points both DeviceLocationID and HomeLocationID at the same new location in one
        /// statement.
        /// </summary>
        public void UpdateToolResponsibility(int toolId, int newLocationId)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
                UPDATE Tools
                SET
                    DeviceLocationId = @newLocationId,
                    HomeLocationID = @newLocationId

                WHERE ID = @targetId;
            ", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter(@"@newLocationId", SqlDbType.Int, newLocationId));
                command.Parameters.Add(DalFactory.GetDbParameter(@"@targetId", SqlDbType.Int, toolId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the tool's Tags rows first, then the Tools row, in one command.
        /// </summary>
        public void Delete(int id)
        {
            using (var command =
                DalFactory.GetDbCommand(
                        @"DELETE FROM Tags WHERE ToolId = @targetId;
                  DELETE FROM Tools WHERE ID = @targetId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter(@"@targetId", SqlDbType.Int, id));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Mutates the caller's object before saving. Because Tag becomes null, Update also deletes
        /// the tool's Tags rows, and ColorTag is stored as NULL.
        /// </summary>
        public void Deactivate(WcfTool tool)
        {
            tool.Deactivated = true;
            tool.Tag = null;
            tool.ColorTag = null;

            Update(tool);
        }

        /// <summary>
        /// Removes rows holding this tag that belong to another tool or to no tool, so the tag can
        /// then be given to toolId. A null tag returns without touching the database.
        /// </summary>
        public void ClearTagNotAssignedToTool(int toolId, string tag)
        {
            if (tag == null) return;

            using (var command =
                DalFactory.GetDbCommand(
                    "DELETE FROM Tags Where Tag = @targetTag AND (ToolID IS NULL OR ToolID <> @toolId)", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                command.Parameters.Add(DalFactory.GetDbParameter("@targetTag", SqlDbType.NVarChar, tag ?? (object)DBNull.Value));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Strips the given CustomerId and ColorTag from every other tool so the tool with this id
        /// can hold them. Each clear runs only when its value is supplied; a null customerId or
        /// colorTag skips that statement.
        /// </summary>
        public void ClearUniqueFieldsNotAssignedToId(int id, string customerId, int? colorTag)
        {
            if (customerId != null)
            {
                using (var command =
                    DalFactory.GetDbCommand(
                        @"UPDATE Tools SET CustomerId = NULL WHERE CustomerId = @customerId AND ID <> @id", mDbConnection)
                    )
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                    command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId ?? (object)DBNull.Value));
                    command.ExecuteNonQuery();
                }
            }

            if (colorTag.HasValue)
            {
                using (var command =
                    DalFactory.GetDbCommand(@"UPDATE Tools SET ColorTag = NULL WHERE ColorTag = @colorTag AND ID <> @id", mDbConnection)
                    )
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                    command.Parameters.Add(DalFactory.GetDbParameter("@colorTag", SqlDbType.Int, colorTag ?? (object)DBNull.Value));
                    command.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// ExecuteScalar returns null when no tool has the color tag, which becomes a null result.
        /// If several rows match, the first row's ID is used.
        /// </summary>
        public int? GetToolIdFromColorTag(int colorTag)
        {
            using (var command =
                DalFactory.GetDbCommand(@"Select t.ID From Tools t Where t.ColorTag = @colorTag", mDbConnection)
                )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@colorTag", SqlDbType.Int, colorTag));

                var toolId = command.ExecuteScalar();

                if (toolId == null) return null;
                return Convert.ToInt32(toolId);
            }
        }

        /// <summary>
        /// Clears PocketID on every tool that currently sits in the pocket.
        /// </summary>
        public void RemoveToolFromPocket(int pocketId)
        {
            using (var command = DalFactory.GetDbCommand(@"UPDATE Tools SET PocketID = NULL WHERE PocketID = @pocketId",mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@pocketId", SqlDbType.Int,pocketId));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the IDs of non-deactivated tools linked to the master tool, or an empty list if
        /// there are none.
        /// </summary>
        public List<int> GetActiveIdForMasterToolId(int masterToolId)
        {
            using (var command =
                DalFactory.GetDbCommand($@"
SELECT t.ID
FROM Tools as t
WHERE t.Deactivated = 0 AND t.MasterToolID = @masterToolId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@masterToolId", SqlDbType.Int, masterToolId));

                using (var reader = command.ExecuteReader())
                {
                    var activeIds = new List<int>();

                    while (reader.Read())
                    {
                        activeIds.Add(Convert.ToInt32(reader["ID"]));
                    }

                    return activeIds;
                }
            }
        }

        /// <summary>
        /// LocationsClosure lists ancestor/descendant location pairs, so the IN subquery picks
        /// every location recorded under the target. The count covers active tools whose home
        /// location is among them.
        /// </summary>
        public int GetManagedToolCountForLocation(int locationId)
        {
            using (var command = DalFactory.GetDbCommand(@"
SELECT
   COUNT(t.Id)
FROM Tools t
WHERE
   t.Deactivated = 0 AND
   t.HomeLocationID IN
   (
     Select Descendant
     FROM LocationsClosure tree
     WHERE tree.Ancestor = @targetLocationID
   )
", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetLocationID", SqlDbType.Int, locationId));
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Lists active, tagged, top-level tools ordered by tag, for master tools whose issue
        /// behavior passes the RFID cabinet check.
        /// </summary>
        public List<ToolTagStateData> GetToolTagStateData()
        {
            // Builds one SQL inequality per issue behavior that fails
            // ValidToIssueOrReturnFromRfidCabinet. For example, failing behaviors with values 2
            // and 5 produce "(mt.IssueBehavior <> 2)" and "(mt.IssueBehavior <> 5)", which are
            // then joined with AND.
            var excludedIssueBehaviors = EnumHelpers.ValuesWhereTrue<IssueBehavior>(
                ib => !IssueBehaviorHelper.ValidToIssueOrReturnFromRfidCabinet(ib)
                ).Select(ib => $"(mt.IssueBehavior <> {(int)ib})");

            // The inner joins keep only tools that have a tag and a master tool. The LEFT JOIN
            // with ParentId IS NULL drops tools recorded as a child in ToolsParentChild.
            using (var command = DalFactory.GetDbCommand($@"
SELECT
  t.ID
 ,Tags.Tag
 ,it.ToolID
 ,mt.PartNumber
 ,mt.Description
FROM Tools as t
INNER JOIN Tags ON Tags.ToolID = t.ID
INNER JOIN MasterTools mt ON mt.ID = t.MasterToolID
LEFT JOIN IssuedTools it ON it.ToolID = t.ID
LEFT JOIN ToolsParentChild tpc ON t.ID = tpc.ChildId
WHERE t.Deactivated = 0 AND tpc.ParentId IS NULL AND {string.Join(" AND ", excludedIssueBehaviors)}
ORDER BY Tags.Tag ASC", mDbConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    var toolTags = new List<ToolTagStateData>();

                    while (reader.Read())
                    {
                        // Columns are read by position, so the order must match the SELECT list.
                        // Issued is true when the LEFT JOIN found an IssuedTools row, meaning
                        // it.ToolID is not NULL.
                        toolTags.Add(new ToolTagStateData
                        {
                            ID = Convert.ToInt32(reader[0]),
                            Tag = Convert.ToString(reader[1]),
                            Issued = !Convert.IsDBNull(reader[2]),
                            PartNumber = Convert.ToString(reader[3]),
                            Description = Convert.ToString(reader[4])
                        });
                    }

                    return toolTags;
                }
            }
        }
    }
}
