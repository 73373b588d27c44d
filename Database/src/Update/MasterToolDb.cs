/*
 * Writes master tools to MasterTools and keeps each master tool's row in Tags matching its Tag.
 * Each row has fixed columns plus one column per user-defined field from the inherited field list.
 * Values builds the ordered column list that Add, the bulk Add and Update share. Both Add paths
 * write the MasterTools row before the Tags row, because the Tags row needs the final Id. Update
 * overwrites the row, then deletes or upserts the tag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.UserDefinedFields;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// MasterTools rows with their user-defined field columns, and the master tool's row in Tags.
    /// </summary>
    public class MasterToolDb : AbstractUdfDb, IDbUpdaterFull<WcfMasterTool>, IDbUpdaterBulk<WcfMasterTool>
    {
        /// <summary>
        /// Passed to Insert to choose an identity-key insert; the bulk Add does not use it and
        /// writes each item's own Id.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public MasterToolDb(DbConnection dbConnection, bool useIdentityPK, IUserDefinedFieldCacheProvider udfCache)
            : base(dbConnection, UserDefinedFieldTargets.MasterTools, udfCache)
        {
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// Fixed columns come first in a set order, then one entry per user-defined field, so every
        /// item yields the same columns in the same order. The bulk Add relies on that when it
        /// takes its column list from the first item.
        /// </summary>
        private (string column, SqlDbType type, object value)[] Values(WcfMasterTool item)
        {
            var values = new List<(string column, SqlDbType type, object value)>
            {
                ("Deactivated", SqlDbType.Bit, item.Deactivated),
                ("PartNumber", SqlDbType.NVarChar, item.PartNumber),
                ("Description", SqlDbType.NVarChar, item.Description),
                ("IssueBehavior", SqlDbType.Int, (int)item.IssueBehavior),
                ("ImageUpdated", SqlDbType.DateTime, item.ImageUpdated),
                ("IssueUnit", SqlDbType.Int, item.IssueUnit),
                ("ReturnVerify", SqlDbType.Int, item.ReturnVerify),
                ("IssueVerify", SqlDbType.Int, item.IssueVerify),
                ("DefaultTolerance", SqlDbType.Int, item.DefaultTolerance),
                ("RecordChildEvents", SqlDbType.Bit, item.RecordChildEvents),
                ("StatusOnTemplateMismatch", SqlDbType.Bit, item.StatusOnTemplateMismatch)
            };
            // User-defined values are matched to the fields by position; a missing one is NULL.
            for (var i = 0; i < UserDefinedFields.Count; i++)
            {
                // With three fields and an item holding two values, the third column gets null; a
                // null array gives null in every field column.
                values.Add((UserDefinedFields[i].GetUserDefinedColumnName(), UserDefinedFields[i].DataType.GetDbType(),
                    item.UserDefinedFields != null && item.UserDefinedFields.Length > i ? item.UserDefinedFields[i] : null));
            }
            return values.ToArray();
        }

        /// <summary>
        /// With identity keys the new Id is written back to the master tool.
        /// </summary>
        public void Add(WcfMasterTool item)
        {
            // Insert's result replaces item.Id before the Tags row is written, so the tag points
            // at the row just made.
            item.Id = Insert(mDbConnection, "MasterTools", mUseIdentityPK, "ID", item.Id, Values(item));
            if (item.Tag != null)
                Insert(mDbConnection, "Tags", ("Tag", SqlDbType.NVarChar, item.Tag), ("MasterToolID", SqlDbType.Int, item.Id));
        }

        /// <summary>
        /// Bulk path; every master tool must already carry its Id.
        /// </summary>
        public void Add(List<WcfMasterTool> items)
        {
            // Returning here is needed because the column list below is read from items[0].
            if (items.Count == 0)
                return;
            // ID is prepended with a null value only to name the column; its type is forced to
            // int, and every other column takes its type from ColumnType.
            var columns = new[] { ("ID", SqlDbType.Int, (object)null) }.Concat(Values(items[0]))
                .Select(v => (v.Item1, v.Item1 == "ID" ? typeof(int) : ColumnType(v.Item2))).ToArray();
            // Each row is the item's Id followed by its Values, in the same order as columns; Tags
            // is filled afterwards and skips items with a null Tag.
            BulkInsert(mDbConnection, "MasterTools", items, columns, i => new[] { (object)i.Id }.Concat(Values(i).Select(v => v.value)).ToArray());
            BulkInsert(mDbConnection, "Tags", items.Where(i => i.Tag != null), new[] { ("Tag", typeof(string)), ("MasterToolID", typeof(int)) },
                i => new object[] { i.Tag, i.Id });
        }

        /// <summary>
        /// Maps a parameter type to the column type BulkInsert is given: Int gives int, Bit gives
        /// bool, and NVarChar or any unlisted type gives string.
        /// </summary>
        private static Type ColumnType(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Bit: return typeof(bool);
                case SqlDbType.Int: return typeof(int);
                case SqlDbType.Decimal: return typeof(decimal);
                case SqlDbType.DateTime: return typeof(DateTime);
                default: return typeof(string);
            }
        }

        /// <summary>
        /// Overwrites the row and makes its Tags row match Tag; a null Tag removes it.
        /// </summary>
        public void Update(WcfMasterTool item)
        {
            DbCommandHelper.Update(mDbConnection, "MasterTools", ("ID", SqlDbType.Int, item.Id), Values(item));
            var id = Param("@id", SqlDbType.Int, item.Id);
            if (item.Tag == null)
            {
                Execute(mDbConnection, "DELETE FROM Tags WHERE MasterToolID = @id", id);
            }
            else
            {
                // Updates the existing tag row, then inserts one only when none exists for this
                // master tool, so it works whether or not the master tool had a tag.
                Execute(mDbConnection, @"UPDATE Tags SET Tag = @tag WHERE MasterToolID = @id;
INSERT INTO Tags (Tag, MasterToolID) SELECT @tag, @id WHERE NOT EXISTS (SELECT 1 FROM Tags WHERE MasterToolID = @id);",
                    id, Param("@tag", SqlDbType.NVarChar, item.Tag));
            }
        }

        /// <summary>
        /// Takes the tag from every other owner, so the master tool can have it.
        /// </summary>
        public void ClearTagNotAssignedToMasterTool(int masterToolId, string tag)
        {
            if (tag == null)
                return;
            // Rows with no master tool also match, so a tag held by nothing is removed as well.
            Execute(mDbConnection, "DELETE FROM Tags WHERE Tag = @tag AND (MasterToolID IS NULL OR MasterToolID <> @id)",
                Param("@tag", SqlDbType.NVarChar, tag), Param("@id", SqlDbType.Int, masterToolId));
        }

        /// <summary>
        /// Reactivates a deactivated master tool; false when it was not deactivated.
        /// </summary>
        public bool Reactivate(int masterToolId)
        {
            // The Deactivated = 1 condition gives a row count of 0 for an active or unknown master
            // tool, so both return false.
            return Execute(mDbConnection, "UPDATE MasterTools SET Deactivated = 0 WHERE ID = @id AND Deactivated = 1",
                Param("@id", SqlDbType.Int, masterToolId)) > 0;
        }

        public List<int> GetIdsForIssueVerification(int verificationId)
        {
            return ReadInts(mDbConnection, "SELECT ID FROM MasterTools WHERE IssueVerify = @id", Param("@id", SqlDbType.Int, verificationId));
        }

        public List<int> GetIdsForReturnVerification(int verificationId)
        {
            return ReadInts(mDbConnection, "SELECT ID FROM MasterTools WHERE ReturnVerify = @id", Param("@id", SqlDbType.Int, verificationId));
        }
    }
}
