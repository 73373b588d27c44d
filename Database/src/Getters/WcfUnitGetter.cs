/*
 * Reads Units rows with their custom text, joined through WcfCustomTextGetter. GetByMasterToolId
 * finds the unit that a master tool uses as its issue unit by joining master tools back to units.
 * ExtractFromDataReader maps a row to a WcfUnit and returns null when the unit id is missing.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Getters {
    public class WcfUnitGetter : AbstractGetter<WcfUnit> {
        #region Constructor
        public WcfUnitGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }
        #endregion

        #region Abstract Methods
        public override string Table { get; } = "Units";
        protected override string LocalAlias { get; } = "u";
        protected override List<string> ColumnNames { get; } = new List<string> { "ID", "AllowDecimals" };
        WcfCustomTextGetter mWcfCustomTextGetter;

        /// <summary>
        /// Joins custom text on the unit's CustomTextID and keeps the getter so each row's text can
        /// be read with the unit.
        /// </summary>
        protected override List<IQueryBuilder> GetJoinedGetters() {
            mWcfCustomTextGetter = new WcfCustomTextGetter(mDbConnection, Alias, "ID = " + Alias + ".CustomTextID");
            return new List<IQueryBuilder> { mWcfCustomTextGetter };
        }
        #endregion

        /// <summary>
        /// Joins master tools whose IssueUnit equals the unit id, then filters on the master tool
        /// id. Returns the first match, or null if there is none.
        /// </summary>
        public WcfUnit GetByMasterToolId(int masterToolID, IUserDefinedFieldCacheProvider udfCache) {
            var masterToolGetter = new WcfMasterToolGetter(mDbConnection, udfCache, Alias);
            var masterJoin = masterToolGetter.LeftJoin + ".IssueUnit = " + Alias + ".ID";
            var whereQuery = masterToolGetter.Alias + ".ID = @masterToolId";
            var masterToolIdParamter = DalFactory.GetDbParameter("@masterToolId", SqlDbType.Int, masterToolID);
            return Get(GetDbQuery(whereQuery, masterJoin), new List<DbParameter> { masterToolIdParamter }).FirstOrDefault();
        }

        /// <summary>
        /// The custom text is extracted from the same row through the joined getter's aliased
        /// columns.
        /// </summary>
        public override WcfUnit ExtractFromDataReader(DbDataReader dr) {
            var unitID = ReadNullableInt(dr, "ID");
            if (unitID == null) return null;
            return new WcfUnit {
                Id = unitID.Value,
                CustomText = mWcfCustomTextGetter.ExtractFromDataReader(dr),
                AllowDecimals = ReadBoolean(dr, "AllowDecimals")
            };
        }
    }
}
