/*
 * Reads ToolsParentChild rows, where each child id appears as the key and links to a parent and a
 * top parent. The filters select links by parent, by location generic id (including NULL) or by
 * the parent tool's device location. Each filter returns mapped WcfToolsParentChild objects
 * through the base class query helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters {
    public class WcfToolsParentChildGetter : AbstractGetter<WcfToolsParentChild> {

        #region Constructor
        public WcfToolsParentChildGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }
        #endregion

        #region Abstract Methods
        public override string Table { get; } = "ToolsParentChild";
        protected override string LocalAlias { get; } = "tpc";
        protected override List<string> ColumnNames { get; } = new List<string> { "ParentId", "ChildId", "LocationGenericsId", "TopParentId" };
        #endregion

        /// <summary>
        /// ChildId alone is the key, so each child has at most one parent row.
        /// </summary>
        internal override string PrimaryKey => Alias + "_ChildId";

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key) {
            var childIdWhere = Alias + ".ChildId = @childId";
            var childIdParameter = DalFactory.GetDbParameter("@childId", SqlDbType.Int, key);
            return new List<Tuple<string, DbParameter>> { new Tuple<string, DbParameter>(childIdWhere, childIdParameter) };
        }

        /// <summary>
        /// Maximum ids are taken from ChildId because the table has no separate ID column.
        /// </summary>
        public override int GetMaxId() {
            return GetMaxId("ChildId");
        }

        /// <summary>
        /// Local id allocation is not offered, because child ids come from existing tools.
        /// </summary>
        public override int GetNextAvailableLocalId() {
            throw new NotSupportedException();
        }

        public List<WcfToolsParentChild> FilterByParentId(int parentId) {
            return FilterByAlternate("ParentId", parentId);
        }

        /// <summary>
        /// The null case uses IS NULL, because an equality test against a NULL parameter matches no
        /// row in SQL.
        /// </summary>
        public List<WcfToolsParentChild> FilterByLocationGenericId(int? locationGenericId) {
            if (locationGenericId != null) {
                return FilterByAlternate("LocationGenericsId", locationGenericId.Value);
            }
            var sqlWhere = GetDbQuery("LocationGenericsId IS NULL");
            return Get(sqlWhere);
        }

        /// <summary>
        /// Joins tools on ParentId, so the device location filter applies to the parent tool, not
        /// the child.
        /// </summary>
        public List<WcfToolsParentChild> FilterByDeviceLocationId(int deviceLocationId) {
            var toolGetter = new WcfToolGetter(mDbConnection, Alias);
            var toolJoin = toolGetter.LeftJoin + ".ID = " + Alias + ".ParentId";
            var sqlWhere = toolGetter.Alias + ".DeviceLocationID = @deviceLocationId";
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@deviceLocationId", SqlDbType.Int, deviceLocationId) };

            return Get(GetDbQuery(sqlWhere, toolJoin), sqlParameters);
        }

        /// <summary>
        /// A null ChildId means an outer join found no link, so no object is produced.
        /// </summary>
        public override WcfToolsParentChild ExtractFromDataReader(DbDataReader dr) {
            var childId = ReadNullableInt(dr, "ChildId");
            if (childId == null) return null;
            return new WcfToolsParentChild(
                ReadInt(dr, "ParentId"),
                childId,
                ReadNullableInt(dr, "LocationGenericsId"),
                ReadInt(dr, "TopParentId")
            );
        }
    }
}
