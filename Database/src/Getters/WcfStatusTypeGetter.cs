/*
 * Maps StatusTypes rows to WcfStatusType objects and pulls the name and abbreviation texts from
 * the same reader through two joined CustomText getters. GetJoinedGetters builds those getters and
 * stores them in fields, and ExtractFromDataReader uses the fields. So the joins must be built
 * before any row is read.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads status types with their name and abbreviation texts.
    /// </summary>
    public class WcfStatusTypeGetter : AbstractGetter<WcfStatusType>
    {
        /// <summary>
        /// Set only by GetJoinedGetters; null until then.
        /// </summary>
        private WcfCustomTextGetter mNameTextGetter;
        private WcfCustomTextGetter mAbbrevTextGetter;

        public WcfStatusTypeGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table { get; } = "StatusTypes";
        protected override string LocalAlias { get; } = "st";
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID", "Background", "SupportedDevices", "Protected", "GenerateWarning", "GenerateAlert", "HideIssuedTool", "ReturnClearPrompt",
            "BlockSetPresent", "AndonCustomBehavior", "UndefinedState", "IssueLockOut"
        };

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // Each text gets its own alias, as both join the same CustomText table.
            mNameTextGetter = new WcfCustomTextGetter(mDbConnection, Alias + "_name", "ID = " + Alias + ".NameTextID");
            // With the alias st, for example, the two texts are read as st_name and st_abbrev and
            // joined on ID = st.NameTextID and ID = st.AbbrevTextID.
            mAbbrevTextGetter = new WcfCustomTextGetter(mDbConnection, Alias + "_abbrev", "ID = " + Alias + ".AbbrevTextID");
            return new List<IQueryBuilder> { mNameTextGetter, mAbbrevTextGetter };
        }

        /// <summary>
        /// GenerateWarning, GenerateAlert and HideIssuedTool are not kept separately;
        /// StatusTypeBehaviorsHelper folds them into one Behavior value. IssueLockOut is cast to
        /// the same device enum as SupportedDevices.
        /// </summary>
        public override WcfStatusType ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID yields null before the text getters read anything.
            var id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;
            return new WcfStatusType
            {
                Id = id.Value,
                NameText = mNameTextGetter.ExtractFromDataReader(dr),
                AbbrevText = mAbbrevTextGetter.ExtractFromDataReader(dr),
                Background = ReadString(dr, "Background"),
                SupportedDevices = (StatusTypeSupportedDevices)ReadInt(dr, "SupportedDevices"),
                Protected = ReadBoolean(dr, "Protected"),
                Behavior = StatusTypeBehaviorsHelper.GetBehavior(ReadBoolean(dr, "GenerateWarning"), ReadBoolean(dr, "GenerateAlert"), ReadBoolean(dr, "HideIssuedTool")),
                ReturnClearPrompt = ReadBoolean(dr, "ReturnClearPrompt"),
                BlockSetPresent = ReadBoolean(dr, "BlockSetPresent"),
                AndonCustomBehavior = ReadInt(dr, "AndonCustomBehavior"),
                UndefinedState = ReadBoolean(dr, "UndefinedState"),
                IssueLockOut = (StatusTypeSupportedDevices)ReadInt(dr, "IssueLockOut")
            };
        }
    }
}
