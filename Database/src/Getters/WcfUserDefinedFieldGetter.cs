/*
 * Loads user-defined field definitions with their name text, joined on NameTextID.
 * FilterByTargetTable selects the definitions for one target table and writes a log line on every
 * call. ExtractFromDataReader maps each row, casting the stored ints to their enums.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters {
    public class WcfUserDefinedFieldGetter : AbstractGetter<WcfUserDefinedField> {
        #region Constructor
        public WcfUserDefinedFieldGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }
        #endregion

        #region Abstract Methods
        public override string Table { get; } = "UserDefinedFields";
        protected override string LocalAlias { get; } = "udf";
        protected override List<string> ColumnNames { get; } = new List<string> {
            "ID",
            "TargetTable",
            "DataType"
        };

        WcfCustomTextGetter mWcfCustomTextGetter;

        protected override List<IQueryBuilder> GetJoinedGetters() {
            mWcfCustomTextGetter = new WcfCustomTextGetter(mDbConnection, Alias, "ID = " + Alias + ".NameTextID");
            return new List<IQueryBuilder> { mWcfCustomTextGetter };
        }
        #endregion

        /// <summary>
        /// Static, so the count is shared by all instances and increases on each
        /// FilterByTargetTable call.
        /// </summary>
        static int mDebugCount = 0;
        /// <summary>
        /// The target enum is stored and compared as its int value.
        /// </summary>
        public List<WcfUserDefinedField> FilterByTargetTable(UserDefinedFieldTargets targetTable) {
            Log.Write($"jd debug: loading udf info for master tools: count = {mDebugCount++.ToString()}");
            var sqlWhere = new List<string>() {
                Alias + ".TargetTable = @targetTable",
            };
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@targetTable", SqlDbType.Int, (int)targetTable) };
            return Get(GetDbQuery(sqlWhere), sqlParameters);
        }

        /// <summary>
        /// Every loaded field starts with Delete set to false.
        /// </summary>
        public override WcfUserDefinedField ExtractFromDataReader(DbDataReader dr) {
            var id = ReadNullableInt(dr, "ID");
            if (id == null) return null;
            return new WcfUserDefinedField {
                ID = id.Value,
                TargetTable = (UserDefinedFieldTargets)ReadInt(dr, "TargetTable"),
                DataType = (UserDefinedFieldDataTypes)ReadInt(dr, "DataType"),
                NameText = mWcfCustomTextGetter.ExtractFromDataReader(dr),
                Delete = false
            };
        }
    }
}
