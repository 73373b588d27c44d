/*
 * Reads maintenance types from MaintenanceTypes, each with its custom text read from the same row
 * through a joined WcfCustomTextGetter.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfMaintenanceTypeGetter : AbstractGetter<WcfMaintenanceType>
    {
        /// <summary>
        /// Set in GetJoinedGetters and used by ExtractFromDataReader, so the join must be built
        /// before any rows are read.
        /// </summary>
        WcfCustomTextGetter mWcfCustomTextGetter;
        public override string Table { get; } = "MaintenanceTypes";
        protected override string LocalAlias { get; } = "mnttyp";
        protected override List<string> ColumnNames { get; } = new List<string> { "ID" };

        public WcfMaintenanceTypeGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // Matches the custom text's ID against this table's CustomTextID, passing this
            // getter's Alias as the inherited alias.
            mWcfCustomTextGetter = new WcfCustomTextGetter(mDbConnection, Alias, "ID = " + Alias + ".CustomTextID");
            return new List<IQueryBuilder> { mWcfCustomTextGetter };
        }

        public override WcfMaintenanceType ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID yields null and no custom text is read.
            var id = ReadNullableInt(dr, "ID");
            if (!id.HasValue)
            {
                return null;
            }

            return new WcfMaintenanceType
            {
                Id = id.Value,
                CustomText = mWcfCustomTextGetter.ExtractFromDataReader(dr),
            };
        }
    }
}
