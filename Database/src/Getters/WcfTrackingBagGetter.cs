/*
 * Loads tracking bags together with their tools in process and an optional tag. Two left joins are
 * used, so one bag comes back as several result rows. The three-argument ExtractFromDataReader
 * merges rows that share a bag id into a single WcfTrackingBag. This only works because the rows
 * are ordered by bag id. GetJoinedGetters creates the tool-in-process getter that the filter and
 * extract methods later read, so it must run before they are used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters {
    public class WcfTrackingBagGetter : AbstractGetter<WcfTrackingBag> {
        /// <summary>
        /// Created in GetJoinedGetters and reused afterwards for its alias and its row extraction.
        /// </summary>
        WcfToolInProcessGetter mWcfToolsInProcessGetter;

        #region Constructor
        public WcfTrackingBagGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }
        #endregion

        #region Abstract Methods
        public override string Table { get; } = "TrackingBags";
        protected override string LocalAlias { get; } = "tb";
        protected override List<string> ColumnNames { get; } = new List<string> { "ID" };

        protected override List<IQueryBuilder> GetJoinedGetters() {
            mWcfToolsInProcessGetter = new WcfToolInProcessGetter(mDbConnection, Alias, "TrackingID = " + Alias + ".ID");
            return new List<IQueryBuilder> { mWcfToolsInProcessGetter, GetTagJoinedGetter() };
        }
        #endregion

        string TagTableAlias => Alias + "_TagTable";
        /// <summary>
        /// Adds a left join to Tags and selects the tag under an aliased column name, so a bag
        /// without a tag still returns rows.
        /// </summary>
        IQueryBuilder GetTagJoinedGetter() {
            return new BasicQueryBuilder($"LEFT JOIN Tags as {TagTableAlias} ON {TagTableAlias}.TrackingID = {Alias}.ID",
                $"{TagTableAlias}.Tag AS {Alias}_Tag");
        }

        /// <summary>
        /// Ordering by bag id keeps all rows of one bag adjacent, which the row merging relies on.
        /// </summary>
        protected override string OrderBy => $"ORDER BY {Alias}_ID";

        /// <summary>
        /// Builds an anti-join. The excluded status and flag conditions sit in the ON clauses of
        /// the left joins, and the WHERE clause then requires both joined sides to be NULL. A tool
        /// in process at the location is therefore kept only when it has no status row with that
        /// status and no personal tool with that flag bit set.
        /// </summary>
        public List<WcfTrackingBag> FilterByToolInProcessLocationIdAndNotToolStatus(int includedLocationId, ToolStatuses excludedStatus) {
            var toolStatusGetter = new WcfToolStatusGetter(mDbConnection, Alias);
            var personalToolGetter = new WcfPersonalToolGetter(mDbConnection, Alias);
            var sqlWheres = new List<string>() {
                mWcfToolsInProcessGetter.Alias + ".LocationID = @includedLocationId",
                toolStatusGetter.Alias + ".StatusID IS NULL",
                personalToolGetter.Alias + ".StatusFlags IS NULL",
            };
            var sqlJoin = $@"
                {toolStatusGetter.LeftJoin + ".ToolID = " + mWcfToolsInProcessGetter.Alias + ".ToolID"} AND {toolStatusGetter.Alias}.StatusID = @excludedStatusId
                {personalToolGetter.LeftJoin + ".Id = " + mWcfToolsInProcessGetter.Alias + ".PersonalToolID"} AND (({personalToolGetter.Alias}.StatusFlags & @excludedStatusFlag) <> 0)
                ";
            // Status value 3 gives flag 8. Personal-tool flags 12 AND 8 give 8, which is nonzero,
            // so that tool is excluded.
            var sqlParameters = new List<DbParameter> {
                DalFactory.GetDbParameter("@includedLocationId", SqlDbType.Int, includedLocationId),
                DalFactory.GetDbParameter("@excludedStatusId", SqlDbType.Int, (int)excludedStatus),
                //2 ^ ExcludedStatus
                DalFactory.GetDbParameter("@excludedStatusFlag", SqlDbType.BigInt, Math.Pow(2, (int)excludedStatus))
            };

            return Get(GetDbQuery(sqlWheres, sqlJoin), sqlParameters);
        }

        /// <summary>
        /// A null tag returns null without querying. Only the first matching bag is returned.
        /// </summary>
        public WcfTrackingBag GetByTag(string tag) {
            if (tag == null) return null;
            var sqlWhere = TagTableAlias + ".Tag = @tag";
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, tag) };

            return Get(GetDbQuery(sqlWhere), sqlParameters).FirstOrDefault();
        }

        /// <summary>
        /// A bag with no tool in process gets NULL columns from the left join, so this keeps only
        /// empty bags.
        /// </summary>
        public List<WcfTrackingBag> FilterByNoToolInProcess() {
            var sqlWhere = mWcfToolsInProcessGetter.Alias + ".ID IS NULL";
            return Get(GetDbQuery(sqlWhere));
        }

        protected override bool SingleItemRequiresMutipleReads => true;
        /// <summary>
        /// Rows cannot be mapped one at a time here, so only the merging overload below is used.
        /// </summary>
        public override WcfTrackingBag ExtractFromDataReader(DbDataReader dr) { throw new NotSupportedException(); }

        public override WcfTrackingBag ExtractFromDataReader(DbDataReader dr, List<WcfTrackingBag> items, WcfTrackingBag lastItem) {
            WcfTrackingBag wcfTrackingBag;
            var id = ReadInt(dr, "ID");
            // A new bag starts whenever the id differs from the previous row's bag. Otherwise the
            // row adds another tool to that bag.
            if (lastItem?.Id != id) {
                wcfTrackingBag = new WcfTrackingBag(id) {
                    Tag = ReadString(dr, "Tag"),
                };
                items.Add(wcfTrackingBag);
            } else {
                wcfTrackingBag = lastItem;
            }

            // A null result means the join found no tool for this row, so the bag's list is left
            // untouched.
            var wcfToolInProcess = mWcfToolsInProcessGetter.ExtractFromDataReader(dr);
            if (wcfToolInProcess != null) {
                if (wcfTrackingBag.ToolsInProcess == null) {
                    wcfTrackingBag.ToolsInProcess = new List<WcfToolInProcess>();
                }
                wcfTrackingBag.ToolsInProcess.Add(wcfToolInProcess);
                //sort the list explicitly to avoid tool flicker in the PMT
                wcfTrackingBag.ToolsInProcess = wcfTrackingBag.ToolsInProcess.OrderBy(t => t.Id).ToList();
            }

            return wcfTrackingBag;
        }
    }
}
