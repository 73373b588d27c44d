/*
 * Loads master tools together with their master maintenances, kit children and kit parents.
 * GetJoinedGetters builds the main query, which joins master tools to master maintenances on
 * MasterToolID. GetMultiQueryJoinedGetter then adds two queries that pair each master tool with
 * parent-child rows in which the tool is the parent or the child. The main extractor creates one
 * item per master tool id and collects maintenances into it. The two kit extractors look those
 * items up in itemDictionary by id and append parent-child rows. GetJoinedGetters must run before
 * GetMultiQueryJoinedGetter and before every member that forwards to mWcfMasterToolGetter.
 */
using Database.DataObjects;
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class MasterToolWithRelationshipInfoGetter : AbstractMultiQueryGetter<MasterToolWithRelationshipInfo>
    {
        private WcfMasterToolGetter mWcfMasterToolGetter;
        private WcfMasterMaintenanceGetter mWcfMasterMaintenanceGetter;
        /// <summary>
        /// Two instances of the same getter type. _Children matches rows whose ParentId is the
        /// master tool and fills KitTemplate; _Parents matches rows whose ChildId is the master
        /// tool and fills KitParents.
        /// </summary>
        private WcfMasterToolParentChildGetter mWcfMasterToolParentChildGetter_Children;
        private WcfMasterToolParentChildGetter mWcfMasterToolParentChildGetter_Parents;
        protected override List<string> ColumnNames { get; } = new List<string>();
        public MasterToolWithRelationshipInfoGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
            : base(dbConnection, udfCache)
        {
        }

        public override string Table => mWcfMasterToolGetter.Table;
        protected override string LocalAlias => "mtwr";
        protected override string TableWithAlias => Table + " AS " + mWcfMasterToolGetter.Alias;

        internal override string PrimaryKey => mWcfMasterToolGetter.PrimaryKey;
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfMasterToolGetter.GetPrimaryKeyFilters(key);
        }
        /// <summary>
        /// Returns the master tool id, the same value the kit extractors use as their
        /// itemDictionary key.
        /// </summary>
        protected override int GetPrimaryKey(MasterToolWithRelationshipInfo item)
        {
            return item.MasterTool.Id;
        }

        public override int GetMaxId()
        {
            return mWcfMasterToolGetter.GetMaxId();
        }

        public override int GetNextAvailableLocalId()
        {
            return mWcfMasterToolGetter.GetNextAvailableLocalId();
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfMasterToolGetter = new WcfMasterToolGetter(mDbConnection, mUserDefinedFieldCache, Alias, null);
            mWcfMasterMaintenanceGetter = new WcfMasterMaintenanceGetter(mDbConnection, Alias, "MasterToolID = " + mWcfMasterToolGetter.Alias + ".ID");
            return new List<IQueryBuilder> { mWcfMasterToolGetter, mWcfMasterMaintenanceGetter };
        }

        protected override List<MultiQuery> GetMultiQueryJoinedGetter()
        {
            // These join conditions read mWcfMasterToolGetter.Alias, so GetJoinedGetters must
            // already have created that getter.
            mWcfMasterToolParentChildGetter_Children = new WcfMasterToolParentChildGetter(mDbConnection, Alias, "ParentId = " + mWcfMasterToolGetter.Alias + ".ID");
            mWcfMasterToolParentChildGetter_Parents = new WcfMasterToolParentChildGetter(mDbConnection, Alias, "ChildId = " + mWcfMasterToolGetter.Alias + ".ID");
            return new List<MultiQuery>
            {
                new MultiQuery
                {
                    // Each extra query includes the master tool getter again, so every row carries
                    // the id that the extractor looks up. Ordering by master id first keeps one
                    // tool's rows together for the lastItem check. Child or parent id, then
                    // location, fixes the order in which entries are appended.
                    JoinedGetters = new List<IQueryBuilder> { mWcfMasterToolGetter, mWcfMasterToolParentChildGetter_Children },
                    Extractor = x => ExtractFromDataReader_KitTemplate(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = OrderBy + ", " + mWcfMasterToolParentChildGetter_Children.Alias + "_ChildId, " + mWcfMasterToolParentChildGetter_Children.Alias + "_LocationGenericsId"
                },
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder> { mWcfMasterToolGetter, mWcfMasterToolParentChildGetter_Parents },
                    Extractor = x => ExtractFromDataReader_KitParents(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = OrderBy + ", " + mWcfMasterToolParentChildGetter_Parents.Alias + "_ParentId, " + mWcfMasterToolParentChildGetter_Parents.Alias + "_LocationGenericsId"
                }
            };
        }

        protected override string OrderBy => "ORDER BY " + mWcfMasterToolGetter.Alias + "_ID";

        /// <summary>
        /// The master tool getter fills the filter, join and parameter lists from the arguments.
        /// GetAll then runs the paged query and returns the total through count.
        /// </summary>
        public List<MasterToolWithRelationshipInfo> FilterBy(int offset, int limit, out int count, bool? deactivated = null, string partNumber = null, int? issueBehavior = null, int? returnVerify = null, int? issueVerify = null, string tag = null, string description_search = null)
        {
            var filters = new List<string>();
            var joins = new List<string>();
            var paramaters = new List<DbParameter>();
            mWcfMasterToolGetter.AddFiltering(joins, paramaters, filters, deactivated, partNumber, issueBehavior, returnVerify, issueVerify, tag, description_search);

            return GetAll(offset, limit, out count, filters, filters: joins, parameters: paramaters);
        }

        protected override bool SingleItemRequiresMutipleReads => true;

        public override MasterToolWithRelationshipInfo ExtractFromDataReader(DbDataReader dr)
        {
            throw new NotSupportedException();
        }

        public override MasterToolWithRelationshipInfo ExtractFromDataReader(DbDataReader dr, List<MasterToolWithRelationshipInfo> items, MasterToolWithRelationshipInfo lastItem)
        {
            MasterToolWithRelationshipInfo item;

            int? key = mWcfMasterToolGetter.ExtractIdFromDataReader(dr);
            // OrderBy keeps a tool's rows adjacent, so a changed id starts a new item. For
            // example, rows (3, m10), (3, m11), (8, none) give tool 3 with two maintenances and
            // tool 8 with an empty list.
            if (lastItem?.MasterTool.Id != key)
            {
                // The kit lists start empty here and are filled only by the two multi-query
                // extractors.
                item = new MasterToolWithRelationshipInfo
                {
                    MasterTool = mWcfMasterToolGetter.ExtractFromDataReader(dr),
                    MasterMaintenances = new List<WcfMasterMaintenance>(),
                    KitParents = new List<WcfMasterToolParentChild>(),
                    KitTemplate = new List<WcfMasterToolParentChild>()
                };

                items.Add(item);
            }
            else
            {
                item = lastItem;
            }

            // The maintenance is read on every row, including a tool's first, so each joined
            // maintenance row adds one entry. A null result adds nothing.
            var maintenance = mWcfMasterMaintenanceGetter.ExtractFromDataReader(dr);
            if (maintenance != null)
            {
                item.MasterMaintenances.Add(maintenance);
            }

            return item;
        }

        private MasterToolWithRelationshipInfo ExtractFromDataReader_KitTemplate(DbDataReader dr, IDictionary<int, MasterToolWithRelationshipInfo> itemDictionary, MasterToolWithRelationshipInfo lastItem)
        {
            MasterToolWithRelationshipInfo item;

            int? key = mWcfMasterToolGetter.ExtractIdFromDataReader(dr);
            // The item must already exist from the main query: itemDictionary[key.Value] throws if
            // the id is null or not present.
            if (lastItem?.MasterTool.Id != key)
            {
                item = itemDictionary[key.Value];
            }
            else
            {
                item = lastItem;
            }

            // A null child adds nothing, so a tool with no children keeps an empty KitTemplate.
            var child = mWcfMasterToolParentChildGetter_Children.ExtractFromDataReader(dr);
            if (child != null)
            {
                item.KitTemplate.Add(child);
            }

            return item;
        }

        private MasterToolWithRelationshipInfo ExtractFromDataReader_KitParents(DbDataReader dr, IDictionary<int, MasterToolWithRelationshipInfo> itemDictionary, MasterToolWithRelationshipInfo lastItem)
        {
            MasterToolWithRelationshipInfo item;

            int? key = mWcfMasterToolGetter.ExtractIdFromDataReader(dr);
            // Same lookup as ExtractFromDataReader_KitTemplate, but it fills KitParents from rows
            // in which this tool is the child.
            if (lastItem?.MasterTool.Id != key)
            {
                item = itemDictionary[key.Value];
            }
            else
            {
                item = lastItem;
            }

            var parent = mWcfMasterToolParentChildGetter_Parents.ExtractFromDataReader(dr);
            if (parent != null)
            {
                item.KitParents.Add(parent);
            }

            return item;
        }
    }
}
