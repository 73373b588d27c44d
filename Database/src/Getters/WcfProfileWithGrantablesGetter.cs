/*
 * Loads profiles together with the profiles each may grant, by joining ProfilesGranting to the
 * Profiles query of a nested WcfProfileGetter. The join yields one row per granted profile, so the
 * base class is told that one item spans several reads. The three-argument ExtractFromDataReader
 * folds consecutive rows with the same profile id into one WcfProfileWithGrantables. The nested
 * getter exists only after GetJoinedGetters runs, and Table, PrimaryKey and the key filters depend
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfProfileWithGrantablesGetter : AbstractGetter<WcfProfileWithGrantables>
    {
        private WcfProfileGetter mWcfProfileGetter;

        public WcfProfileWithGrantablesGetter(DbConnection dbConnection)
           : base(dbConnection, null, null)
        {
        }

        public override string Table => mWcfProfileGetter.Table;

        protected override string TableWithAlias => Table + " AS " + mWcfProfileGetter.Alias;
        protected override string LocalAlias => "pwg";

        internal override string PrimaryKey => mWcfProfileGetter.PrimaryKey;

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfProfileGetter.GetPrimaryKeyFilters(key);
        }

        protected override List<string> ColumnNames { get; } = new List<string>(0);

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfProfileGetter = new WcfProfileGetter(mDbConnection, Alias);
            return new List<IQueryBuilder>()
            {
                mWcfProfileGetter,
                new BasicQueryBuilder(joinToParent: "LEFT JOIN ProfilesGranting ON ProfilesGranting.GrantingProfileId = " + mWcfProfileGetter.Alias + ".ID",
                                      selects: "ProfilesGranting.TargetProfileId AS " + Alias + "_TargetProfileId")
            };
        }

        protected override bool SingleItemRequiresMutipleReads => true;

        public override WcfProfileWithGrantables ExtractFromDataReader(DbDataReader dr)
        {
            // Single-row extraction cannot see earlier rows, so only the overload taking items and
            // lastItem is supported.
            throw new NotSupportedException();
        }

        public override WcfProfileWithGrantables ExtractFromDataReader(DbDataReader dr, List<WcfProfileWithGrantables> items, WcfProfileWithGrantables lastItem)
        {
            var id = mWcfProfileGetter.ExtractIdFromDataReader(dr);
            if (id == null) { return null; }

            WcfProfileWithGrantables result;
            // Only consecutive rows are merged: rows for one profile must arrive together, since
            // any change of id starts a new entry that is added to items here. For rows (5,7) and
            // (5,9), the first creates profile 5 with grant 7 and the second adds grant 9 to it.
            if (lastItem == null || lastItem.Profile.Id != id)
            {
                result = new WcfProfileWithGrantables
                {
                    Profile = mWcfProfileGetter.ExtractFromDataReader(dr, id),
                    GrantableProfiles = new List<WcfProfileGranting>()
                };
                items.Add(result);
            }
            else //reusing the same profile to add another grantable field.
            {
                result = lastItem;
            }

            var targetProfileId = ReadNullableInt(dr, "TargetProfileId");
            // A profile with no grants gets one row with a NULL TargetProfileId and keeps an empty
            // list.
            if (targetProfileId != null)
            {
                result.GrantableProfiles.Add(
                    new WcfProfileGranting
                    {
                        GrantingProfileId = id.Value,
                        TargetProfileId = targetProfileId.Value
                    });
            }

            return result;
        }
    }
}
