/*
 * Reads ROI rows through the Pockets table that points at them. Both public lookups share one
 * inner join on pocket.ROIID and differ only in which pocket column is compared with a bound
 * integer. Rows become WcfRoi objects in ExtractFromDataReader.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads the regions of interest (ROIs) that pockets point at.
    /// </summary>
    public class WcfRoiGetter : AbstractGetter<WcfRoi>
    {
        public WcfRoiGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table { get; } = "ROIs";
        protected override string LocalAlias { get; } = "roi";
        protected override List<string> ColumnNames { get; } = new List<string> { "ID", "X", "Y", "Width", "Height" };

        private List<WcfRoi> FilterByPockets(string pocketFilter, int value)
        {
            var join = $"INNER JOIN Pockets pocket ON pocket.ROIID = {Alias}.ID";
            return Get(GetDbQuery($"pocket.{pocketFilter} = @value", join),
                new List<DbParameter> { DalFactory.GetDbParameter("@value", SqlDbType.Int, value) });
        }

        /// <summary>
        /// The regions of the pockets at the device location.
        /// </summary>
        public List<WcfRoi> FilterByLocationId(int locationId)
        {
            return FilterByPockets("LocationID", locationId);
        }

        public WcfRoi GetByPocketId(int pocketId)
        {
            // Null when the pocket does not exist or points at no ROI.
            return FilterByPockets("ID", pocketId).FirstOrDefault();
        }

        public override WcfRoi ExtractFromDataReader(DbDataReader dr)
        {
            var id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;
            return new WcfRoi
            {
                ID = id.Value,
                X = ReadInt(dr, "X"),
                Y = ReadInt(dr, "Y"),
                Width = ReadInt(dr, "Width"),
                Height = ReadInt(dr, "Height")
            };
        }
    }
}
