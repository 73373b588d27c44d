/*
 * Reads parent-child rows from the MasterToolsParentChild table, keyed by the triple of parent id,
 * child id and optional location-generics id, and turns each row into a WcfMasterToolParentChild.
 * Each filter method builds one SQL condition with its parameters and hands both to the inherited
 * GetDbQuery and Get. GetPrimaryKeyFilters gives the base class one condition per key part, and
 * ExtractFromDataReader maps each result row back to an object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfMasterToolParentChildGetter : AbstractGetter<WcfMasterToolParentChild, (int parentId, int childId, int? locationGenericsId)>
    {
        public override string Table { get; } = "MasterToolsParentChild";
        protected override string LocalAlias { get; } = "mtpc";

        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ParentId",
            "ChildId",
            "LocationGenericsId",
            "MinQuantity",
            "ReloadQuantity",
        };

        public WcfMasterToolParentChildGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        /// <summary>
        /// Names the three key columns in their alias-prefixed selected form, in the same order as
        /// the key tuple.
        /// </summary>
        internal override string PrimaryKey => $"{Alias}_ParentId, {Alias}_ChildId, {Alias}_LocationGenericsId";

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters((int parentId, int childId, int? locationGenericsId) key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>($"{Alias}.ParentId = @parentId", DalFactory.GetDbParameter("@parentId", SqlDbType.Int, key.parentId)),
                new Tuple<string, DbParameter>($"{Alias}.ChildId = @childId", DalFactory.GetDbParameter("@childId", SqlDbType.Int, key.childId)),
                key.locationGenericsId == null
                    ? new Tuple<string, DbParameter>($"{Alias}.LocationGenericsId IS NULL", null)
                    : new Tuple<string, DbParameter>($"{Alias}.LocationGenericsId = @locationGenericId", DalFactory.GetDbParameter("@locationGenericId", SqlDbType.Int, key.locationGenericsId)),
            };
        }

        #region Custom Filters

        public List<WcfMasterToolParentChild> FilterByParentId(int parentId)
        {
            var dbQuery = "ParentId = @parentId";
            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@parentId", SqlDbType.Int, parentId),
            };

            var result = Get(GetDbQuery(dbQuery), parameters);
            return result;
        }

        public List<WcfMasterToolParentChild> FilterByChildId(int childId)
        {
            var dbQuery = "ChildId = @childId";
            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@childId", SqlDbType.Int, childId),
            };

            var result = Get(GetDbQuery(dbQuery), parameters);
            return result;
        }

        public List<WcfMasterToolParentChild> FilterByLocationGenericsId(int? locationGenericsId)
        {
            string dbQuery = "LocationGenericsId IS NULL";
            var parameters = new List<DbParameter> { };

            if (locationGenericsId != null)
            {
                dbQuery = "LocationGenericsId = @locationGenericsId";
                parameters.Add(DalFactory.GetDbParameter("@locationGenericsId", SqlDbType.Int, locationGenericsId));
            }

            var result = Get(GetDbQuery(dbQuery), parameters);
            return result;
        }

        #endregion Custom Filters

        public override WcfMasterToolParentChild ExtractFromDataReader(DbDataReader dr)
        {
            int? parentId = ReadNullableInt(dr, "ParentId");
            // A null ParentId means the row carries no record from this table, such as an
            // unmatched left join, so no object is built; ReloadQuantity may be null while
            // MinQuantity is read as a required decimal.
            if (parentId == null) { return null; }

            var result = new WcfMasterToolParentChild(parentId.Value, ReadInt(dr, "ChildId"), ReadNullableInt(dr, "LocationGenericsId"), ReadDecimal(dr, "MinQuantity"), ReadNullableDecimal(dr, "ReloadQuantity"));

            return result;
        }
    }
}
