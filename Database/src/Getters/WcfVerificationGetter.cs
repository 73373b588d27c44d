/*
 * Loads verification definitions with their custom text, joined on CustomTextID. GetByName looks
 * one up by exact name. ExtractFromDataReader maps the columns, including the nullable image and
 * sound update times and the options enum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters {
    public class WcfVerificationGetter : AbstractGetter<WcfVerification> {

        #region Constructor
        public WcfVerificationGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }
        #endregion

        #region Abstract Methods
        public override string Table { get; } = "Verifications";
        protected override string LocalAlias { get; } = "v";
        protected override List<string> ColumnNames { get; } = new List<string> { "ID", "Name", "Description", "ImageUpdated", "SoundUpdated", "DualUserVerify", "Options" };

        WcfCustomTextGetter mWcfCustomTextGetter;

        protected override List<IQueryBuilder> GetJoinedGetters() {
            mWcfCustomTextGetter = new WcfCustomTextGetter(mDbConnection, Alias, "ID = " + Alias + ".CustomTextID");
            return new List<IQueryBuilder> { mWcfCustomTextGetter };
        }
        #endregion

        /// <summary>
        /// A null name is sent as an empty string, so it matches a row named "" rather than none.
        /// Only the first match is returned, or null if there is none.
        /// </summary>
        public WcfVerification GetByName(string name) {
            var sqlWhere = new List<string>() {
                Alias + ".Name = @name",
            };
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, name ?? String.Empty) };
            return Get(GetDbQuery(sqlWhere), sqlParameters).FirstOrDefault();
        }

        /// <summary>
        /// A null ID means an outer join found no verification, so null is returned instead of an
        /// empty object.
        /// </summary>
        public override WcfVerification ExtractFromDataReader(DbDataReader dr) {
            var id = ReadNullableInt(dr, "ID");
            if (id == null) return null;
            return new WcfVerification {
                Id = id.Value,
                Name = ReadString(dr, "Name"),
                Description = ReadString(dr, "Description"),
                ImageUpdated = ReadNullableDateTime(dr, "ImageUpdated"),
                SoundUpdated = ReadNullableDateTime(dr, "SoundUpdated"),
                CustomText = mWcfCustomTextGetter.ExtractFromDataReader(dr),
                DualUserVerify = ReadBoolean(dr, "DualUserVerify"),
                Options = (VerificationOptions)ReadInt(dr, "Options"),
            };
        }
    }
}
