/*
 * Reads ToolProcessHistory rows into WcfToolProcessHistory objects; no joins or custom filters are
 * defined here, so lookups come from the inherited getter methods.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfToolProcessHistoryGetter : AbstractGetter<WcfToolProcessHistory>
    {
        #region Name Constants

        protected override List<string> ColumnNames { get; } = new List<string>() { "ID", "ToolID", "PersonalToolID", "StartTime", "CompletionTime", "OriginatorID" };

        #endregion

        #region Constructors

        public WcfToolProcessHistoryGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {}
        #endregion

        #region Properties

        public override string Table
        {
            get { return "ToolProcessHistory"; }
        }

        protected override string LocalAlias
        {
            get { return "tph"; }
        }

        #endregion

        #region Misc

        /// <summary>
        /// A null ID yields null instead of an object. ToolID, PersonalToolID and CompletionTime
        /// are read as nullable values, while StartTime and OriginatorID are read as required ones.
        /// </summary>
        public override WcfToolProcessHistory ExtractFromDataReader(DbDataReader dr)
        {
            int? id = ReadNullableInt(dr, "ID");
            if (id == null) return null;


            return new WcfToolProcessHistory()
            {
                Id = (int)id,
                ToolID = ReadNullableInt(dr, "ToolID"),
                PersonalToolID = ReadNullableInt(dr, "PersonalToolID"),
                StartTime = ReadDateTime(dr, "StartTime"),
                CompletionTime = ReadNullableDateTime(dr, "CompletionTime"),
                OriginatorID = ReadInt(dr, "OriginatorID")
            };
        }
        #endregion
    }
}
