/*
 * Stores stock limits per location and master tool and reads them back with display data. The row
 * key is the pair LocationID and MasterToolID. Keys builds its two parameters for Update, Delete
 * and GetByIds, while Add writes the pair as columns. Both reads go through Get, which adds the
 * location name, part number, description and the issue unit's text to each monitor and applies
 * the caller's WHERE clause.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// ToolQuantityMonitors: stock limits and reorder points of a master tool at a location.
    /// </summary>
    public class ToolQuantityMonitorsDb : IDbUpdaterFull<WcfToolQuantityMonitor>, IDbDelete<WcfToolQuantityMonitor>
    {
        private readonly DbConnection mDbConnection;

        public ToolQuantityMonitorsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfToolQuantityMonitor item)
        {
            // The four limits are decimals and may be null; Update writes all of them every time.
            return new (string, SqlDbType, object)[]
            {
                ("Minimum", SqlDbType.Decimal, item.Minimum), ("Maximum", SqlDbType.Decimal, item.Maximum),
                ("ReorderPoint", SqlDbType.Decimal, item.ReorderPoint), ("ReorderQuantity", SqlDbType.Decimal, item.ReorderQuantity)
            };
        }

        /// <summary>
        /// The parameter names match those used in the WHERE clauses of Update, Delete and Get.
        /// </summary>
        private static DbParameter[] Keys(int locationId, int masterToolId)
        {
            return new[] { Param("@locationId", SqlDbType.Int, locationId), Param("@masterToolId", SqlDbType.Int, masterToolId) };
        }

        public void Add(WcfToolQuantityMonitor item)
        {
            // The key values are boxed to object so that the array has the same tuple type as
            // Values and the two can be concatenated.
            Insert(mDbConnection, "ToolQuantityMonitors", new[] { ("LocationID", SqlDbType.Int, (object)item.LocationID), ("MasterToolID", SqlDbType.Int, (object)item.MasterToolID) }
                .Concat(Values(item)).ToArray());
        }

        public void Update(WcfToolQuantityMonitor item)
        {
            // The SET clause is built from Values, for example 'Minimum = @Minimum, Maximum =
            // @Maximum, ...'. Its parameters come from the same list, followed by the key pair.
            Execute(mDbConnection, $@"UPDATE ToolQuantityMonitors SET {string.Join(", ", Values(item).Select(v => $"{v.column} = @{v.column}"))}
WHERE LocationID = @locationId AND MasterToolID = @masterToolId",
                Values(item).Select(v => Param("@" + v.column, v.type, v.value)).Concat(Keys(item.LocationID, item.MasterToolID)).ToArray());
        }

        public void Delete(WcfToolQuantityMonitor item)
        {
            Execute(mDbConnection, "DELETE FROM ToolQuantityMonitors WHERE LocationID = @locationId AND MasterToolID = @masterToolId", Keys(item.LocationID, item.MasterToolID));
        }

        private List<WcfToolQuantityMonitor> Get(string where, params DbParameter[] parameters)
        {
            // The inner joins drop monitors whose location or master tool row is missing. The left
            // joins keep a monitor whose master tool has no issue unit, and the ?. call leaves
            // Units null when ExtractFromDataReader returns null. Index 0 ties together the alias
            // in the select list, the join and ExtractFromDataReader.
            return Read(mDbConnection, $@"SELECT qm.LocationID, qm.MasterToolID, qm.Minimum, qm.Maximum, qm.ReorderPoint, qm.ReorderQuantity,
  loc.Name AS LocationName, mt.PartNumber, mt.Description, {CustomTextDb.GetSelectAliases(0)}
FROM ToolQuantityMonitors qm
INNER JOIN Locations loc ON loc.ID = qm.LocationID
INNER JOIN MasterTools mt ON mt.ID = qm.MasterToolID
LEFT JOIN Units u ON u.ID = mt.IssueUnit
LEFT JOIN CustomText AS {CustomTextDb.CreateAliasPrefix(0)} ON {CustomTextDb.CreateAliasPrefix(0)}.ID = u.CustomTextID
{where}",
                r => new WcfToolQuantityMonitor
                {
                    LocationID = Convert.ToInt32(r["LocationID"]),
                    MasterToolID = Convert.ToInt32(r["MasterToolID"]),
                    Minimum = NullableDecimal(r, "Minimum"),
                    Maximum = NullableDecimal(r, "Maximum"),
                    ReorderPoint = NullableDecimal(r, "ReorderPoint"),
                    ReorderQuantity = NullableDecimal(r, "ReorderQuantity"),
                    LocationPath = DbCommandHelper.String(r, "LocationName"),
                    PartNumber = DbCommandHelper.String(r, "PartNumber"),
                    Description = DbCommandHelper.String(r, "Description"),
                    Units = CustomTextDb.ExtractFromDataReader(0, r)?.ToString()
                },
                parameters);
        }

        private static decimal? NullableDecimal(DbDataReader reader, string column)
        {
            // DBNull becomes null; any other value goes through Convert.ToDecimal.
            return Convert.IsDBNull(reader[column]) ? (decimal?)null : Convert.ToDecimal(reader[column]);
        }

        public WcfToolQuantityMonitor GetByIds(int locationId, int masterToolId)
        {
            return Get("WHERE qm.LocationID = @locationId AND qm.MasterToolID = @masterToolId", Keys(locationId, masterToolId)).FirstOrDefault();
        }

        /// <summary>
        /// The monitors at the location and below it, optionally of one master tool only.
        /// </summary>
        public List<WcfToolQuantityMonitor> GetListOfAllForLocation(int locationId, int? masterToolId = null)
        {
            // When masterToolId is null, the '@masterToolId IS NULL' test is true for every row,
            // so monitors of all master tools are returned.
            return Get(@"WHERE qm.LocationID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @locationId)
  AND (@masterToolId IS NULL OR qm.MasterToolID = @masterToolId)",
                Param("@locationId", SqlDbType.Int, locationId), Param("@masterToolId", SqlDbType.Int, masterToolId));
        }
    }
}
