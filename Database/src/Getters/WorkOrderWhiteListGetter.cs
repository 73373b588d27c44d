/*
 * Reads the WorkOrderWhiteList table as plain strings. Each row's Name is both the item and the
 * primary key, so lookups by key check whether a given name is listed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Database.Getters {
    public class WorkOrderWhiteListGetter : AbstractGetter<string, string> {
        #region Constructor
        /// <summary>
        /// Passes no inherited alias or join, so this getter is only used as a top-level query.
        /// </summary>
        public WorkOrderWhiteListGetter(DbConnection dbConnection) : base(dbConnection, null, null) { }
        #endregion

        #region Abstract Methods
        public override string Table { get; } = "WorkOrderWhiteList";
        protected override string LocalAlias { get; } = "wowl";
        protected override List<string> ColumnNames { get; } = new List<string> { "Name" };

        internal override string PrimaryKey => Alias + "_Name";

        public override string ExtractFromDataReader(DbDataReader dr) {
            return ReadString(dr, "Name");
        }

        /// <summary>
        /// A null key is sent as an empty string, so it matches a listed empty name rather than
        /// causing a NULL comparison.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(string key) {
            var nameWhere = Alias + ".Name = @name";
            var nameParameter = DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, key ?? "");
            return new List<Tuple<string, DbParameter>> { new Tuple<string, DbParameter>(nameWhere, nameParameter) };
        }
        #endregion
    }
}
