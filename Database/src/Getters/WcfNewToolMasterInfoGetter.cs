/*
 * Loads WcfNewToolMasterInfo objects by reusing the default-tool getter for the main table and
 * adding the IssueUnit of the tool's default master through a left join on MasterTools. The nested
 * default-tool getter is created only inside GetJoinedGetters. Table, TableWithAlias, PrimaryKey,
 * GetPrimaryKeyFilters and ExtractFromDataReader all read through that getter, so GetJoinedGetters
 * has to run before any of them is used.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfNewToolMasterInfoGetter : AbstractGetter<WcfNewToolMasterInfo>
    {
        WcfDefaultToolGetter mWcfDefaultToolGetter;

        /// <summary>
        /// Empty because every column comes from the joined builders.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>();

        public WcfNewToolMasterInfoGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table => mWcfDefaultToolGetter.Table;

        protected override string LocalAlias => "ntmt";

        /// <summary>
        /// The base table gets the nested getter's alias rather than this getter's own, which is
        /// why the filters and the MasterTools join refer to mWcfDefaultToolGetter.Alias.
        /// </summary>
        protected override string TableWithAlias => Table + " AS " + mWcfDefaultToolGetter.Alias;

        internal override string PrimaryKey => mWcfDefaultToolGetter.PrimaryKey;

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfDefaultToolGetter.GetPrimaryKeyFilters(key);
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfDefaultToolGetter = new WcfDefaultToolGetter(mDbConnection, Alias);
            return new List<IQueryBuilder>() { mWcfDefaultToolGetter, GetInnerQueryBuilder() };
        }

        #region Custom Filters
        public List<WcfNewToolMasterInfo> FilterByLocalIdAndLocalMasterIdDefault()
        {
            // Keeps only tools whose ID and MasterIdDefault are both below 100000; the two
            // conditions are passed together as a list.
            var conditions = new List<string>
            {
                String.Format("{0}.ID < {1}", mWcfDefaultToolGetter.Alias, 100000),
                String.Format("{0}.MasterIdDefault < {1}", mWcfDefaultToolGetter.Alias, 100000)
            };

            var result = Get(GetDbQuery(conditions));

            return result;
        }

        #endregion

        public override WcfNewToolMasterInfo ExtractFromDataReader(DbDataReader dr)
        {
            WcfDefaultTool wcfDefaultTool = mWcfDefaultToolGetter.ExtractFromDataReader(dr);
            if (wcfDefaultTool == null) { return null; };

            // IssueUnit stays nullable because the MasterTools join is a left join and yields NULL
            // when no master matches MasterIdDefault.
            var result = new WcfNewToolMasterInfo(wcfDefaultTool, ReadNullableInt(dr, "IssueUnit"));

            return result;
        }

        private IQueryBuilder GetInnerQueryBuilder()
        {
            string mtAlias = Alias + "_mt";
            var innerQueryBuilder = new BasicQueryBuilder(
                    joinToParent: "LEFT JOIN MasterTools as " + mtAlias + " ON " + mtAlias + ".ID = " + mWcfDefaultToolGetter.Alias + ".MasterIdDefault",
                    selects: mtAlias + ".IssueUnit AS " + Alias + "_IssueUnit");

            return innerQueryBuilder;
        }
    }
}
