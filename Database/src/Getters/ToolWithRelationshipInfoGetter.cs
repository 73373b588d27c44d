/*
 * Loads tools together with their issued state, parent link, child links and maintenance and
 * status flags, with paging and filtering on the tool rows. A main query joins the tool,
 * issued-tool, parent and child getters. Its rows come back sorted by tool ID, and the multi-row
 * extractor folds consecutive rows of one tool into a single item. Two further queries join tools
 * with maintenances or with statuses, look each item up by tool ID and set HasMaintenances or
 * HasStatus. Filters on issued or master tools add extra getters to the shared join lists for a
 * while and register actions that later remove them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Database.Getters
{
	public class ToolWithRelationshipInfoGetter : AbstractMultiQueryGetter<DataObjects.ToolWithRelationshipInfo>
	{
		/// <summary>
		/// These members read mWcfToolGetter, which is only set in GetJoinedGetters, so they throw
		/// until that has run.
		/// </summary>
		public override string Table { get => mWcfToolGetter.Table; }
		protected override string LocalAlias => "twr";
		/// <summary>
		/// The FROM clause uses the tool getter's alias, not LocalAlias, because every filter and
		/// join below names tool columns through mWcfToolGetter.Alias.
		/// </summary>
		protected override string TableWithAlias => Table + " AS " + mWcfToolGetter.Alias;
		internal override string PrimaryKey => mWcfToolGetter.PrimaryKey;

		internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
		{
			return mWcfToolGetter.GetPrimaryKeyFilters(key);
		}

		protected override int GetPrimaryKey(Database.DataObjects.ToolWithRelationshipInfo item)
		{
			return item.Tool.ID;
		}

		public override int GetMaxId()
		{
			return mWcfToolGetter.GetMaxId();
		}

		public override int GetNextAvailableLocalId()
		{
			return mWcfToolGetter.GetNextAvailableLocalId();
		}

		private WcfToolGetter mWcfToolGetter;
		private WcfIssuedToolDisplayGetter mWcfIssuedToolDisplayGetter;
		private IQueryBuilder mIssuedToolFilterGetter;
		private WcfToolStatusGetter mWcfToolStatusGetter;
		private WcfToolMaintenanceGetter mWcfToolMaintenanceGetter;
		private WcfToolsParentChildGetter mWcfToolsParentGetter;
		private WcfToolsParentChildGetter mWcfToolsChildGetter;
		private WcfMasterToolGetter mWcfMasterToolGetter;

		/// <summary>
		/// Empty: this getter selects no columns of its own, and every column comes from the joined
		/// getters.
		/// </summary>
		protected override List<string> ColumnNames { get; } = new List<string>();
		public ToolWithRelationshipInfoGetter(DbConnection dbConnection) : base(dbConnection) { }

		protected override List<IQueryBuilder> GetJoinedGetters()
		{
			mWcfToolGetter = new WcfToolGetter(mDbConnection, Alias);
			mWcfIssuedToolDisplayGetter = new WcfIssuedToolDisplayGetter(mDbConnection, Alias, "ToolID = " + mWcfToolGetter.Alias + ".ID");
			// The relationship table is joined twice under different alias suffixes. The _parent
			// join matches the row where this tool is the child, which gives its parent link. The
			// _child join matches rows where it is the parent, one row per child.
			mWcfToolsParentGetter = new WcfToolsParentChildGetter(mDbConnection, Alias + "_parent", "ChildID = " + mWcfToolGetter.Alias + ".ID");
			mWcfToolsChildGetter = new WcfToolsParentChildGetter(mDbConnection, Alias + "_child", "ParentID = " + mWcfToolGetter.Alias + ".ID");

			return new List<IQueryBuilder>
			{
				mWcfToolGetter,
				mWcfIssuedToolDisplayGetter,
				mWcfToolsParentGetter,
				mWcfToolsChildGetter
			};
		}

		/// <summary>
		/// Reads mWcfToolGetter, so it must run after GetJoinedGetters. Each MultiQuery is a
		/// separate query over tools joined with one side table, and its extractor updates items
		/// already built by the main query instead of creating new ones.
		/// </summary>
		protected override List<MultiQuery> GetMultiQueryJoinedGetter()
		{
			mWcfToolStatusGetter = new WcfToolStatusGetter(mDbConnection, Alias, "ToolID = " + mWcfToolGetter.Alias + ".ID");
			mWcfToolMaintenanceGetter = new WcfToolMaintenanceGetter(mDbConnection, Alias, "ToolID = " + mWcfToolGetter.Alias + ".ID");

			return new List<MultiQuery>
			{
				new MultiQuery
				{
					JoinedGetters = new List<IQueryBuilder>
					{
						mWcfToolGetter,
						mWcfToolMaintenanceGetter
					},
					Extractor = (x) => this.ExtractFromDataReader_HasMaintenances(x.Item1, x.Item2, x.Item3),
				},
				new MultiQuery
				{
					JoinedGetters = new List<IQueryBuilder>
					{
						mWcfToolGetter,
						mWcfToolStatusGetter
					},
					Extractor = (x) => this.ExtractFromDataReader_HasStatus(x.Item1, x.Item2, x.Item3),
				}
			};
		}

		/// <summary>
		/// Sorting by tool ID keeps all rows of one tool adjacent. The extractors need this because
		/// they merge a row into lastItem only when its ID equals the previous row's.
		/// </summary>
		protected override string OrderBy { get => "ORDER BY " + mWcfToolGetter.Alias + "_ID"; }

		/// <summary>
		/// Adds the master-tool getter to the main join list and to every multi-query, and returns
		/// an action that undoes this and clears the field. It returns null when the getter is
		/// already included, so only the first caller owns the removal.
		/// </summary>
		private Action IncludeMasterToolsFilteringGetter()
		{
			if (mWcfMasterToolGetter == null)
			{
				mWcfMasterToolGetter = new WcfMasterToolGetter(
					dbConnection: mDbConnection,
					udfCache: mUserDefinedFieldCache,
					leftJoinToParent: "ID = " + mWcfToolGetter.Alias + ".MasterToolID",
					inheritedAlias: Alias);
				JoinedGetters.Add(mWcfMasterToolGetter);
				MultiQueries.ForEach(q =>
				{
					q.JoinedGetters.Add(mWcfMasterToolGetter);
				});
				return () =>
				{
					if (mWcfMasterToolGetter != null)
					{
						JoinedGetters.Remove(mWcfMasterToolGetter);
						MultiQueries.ForEach(q =>
						{
							q.JoinedGetters.Remove(mWcfMasterToolGetter);
						});
						mWcfMasterToolGetter = null;
					}
				};
			}
			else return null;
		}

		/// <summary>
		/// Works like the master-tool variant, but the issued-tool filter getter is added only to
		/// the multi-queries, since the main query already joins the issued-tool display getter.
		/// Returns null if it is already included.
		/// </summary>
		private Action IncludeIssuedToolsFilteringGetter()
		{
			if (mIssuedToolFilterGetter == null)
			{
				mIssuedToolFilterGetter = mWcfIssuedToolDisplayGetter.GetIssuedToolQueryBuilderForFiltering(mWcfToolGetter);
				MultiQueries.ForEach(q =>
				{
					q.JoinedGetters.Add(mIssuedToolFilterGetter);
				});
				return () =>
				{
					if (mIssuedToolFilterGetter != null)
					{
						MultiQueries.ForEach(q =>
						{
							q.JoinedGetters.Remove(mIssuedToolFilterGetter);
						});
						mIssuedToolFilterGetter = null;
					}
				};
			}
			else return null;
		}

		private (List<DataObjects.ToolWithRelationshipInfo>, int) IncludeIssuedToolsFilteringGetterWrapper(Func<(List<DataObjects.ToolWithRelationshipInfo>, int)> getter)
		{
			// The finally block removes the filter getter even when the query throws. When the
			// getter was already present, action is null and nothing is removed here.
			Action action = null;
			try
			{
				action = IncludeIssuedToolsFilteringGetter();
				return getter();
			}
			finally
			{
				action?.Invoke();
			}
		}

		/// <summary>
		/// For the roots issuedtool and mastertool, this includes the matching getter, queues its
		/// removal in cleanupTasks and hands the rest of the path to that getter. Any other root
		/// yields null. The queued action is itself null when the getter was already included.
		/// </summary>
		internal override Action GetExtendedFilteringHandler(string parameterRoot, List<string> parameterResidualPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
		{
			switch (parameterRoot)
			{
				case "issuedtool":
					cleanupTasks.Add(IncludeIssuedToolsFilteringGetter());
					return mWcfIssuedToolDisplayGetter.GetExtendedFilteringHandler(parameterResidualPath, filterValue, filters, parameters, additionalJoins, cleanupTasks);
				case "mastertool":
					cleanupTasks.Add(IncludeMasterToolsFilteringGetter());
					return mWcfMasterToolGetter.GetExtendedFilteringHandler(parameterResidualPath, filterValue, filters, parameters, additionalJoins, cleanupTasks);
				default:
					return null;
			}
		}

		public List<DataObjects.ToolWithRelationshipInfo> FilterBy(
			int offset,
			int limit,
			out int count,
			string customerId = null,
			string serialNumber = null,
			string user01 = null,
			string user02 = null,
			string tag = null,
			int? colorTag = null,
			int? locationId = null,
			bool? isIssued = null,
			List<KeyValuePair<string, string>> extendedFiltering = null)
		{
			List<string> additionalJoins = new List<string>();
			var filters = new List<string>();
			var parameters = new List<DbParameter>();
			// Joining the closure table lets a tool match when its home location is the given
			// location or any location under it. The root location id adds no join, so every home
			// location passes.
			if (locationId != null && locationId != ToolControlSystem.EventLog.EventLog.ROOT_LOCATION_ID)
			{
				additionalJoins.Add("INNER JOIN LocationsClosure as " + Alias + "_lc ON " + Alias + "_lc.Descendant = " + mWcfToolGetter.Alias + ".HomeLocationID");
				filters.Add(Alias + "_lc.Ancestor = @locationId");
				parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
			}

			// Primary Filters
			if (customerId != null)
			{
				filters.Add(mWcfToolGetter.Alias + ".CustomerID = @customerId");
				parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));
			}
			if (serialNumber != null)
			{
				filters.Add(mWcfToolGetter.Alias + ".SerialNumber = @serialNumber");
				parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber));
			}
			if (user01 != null)
			{
				filters.Add(mWcfToolGetter.Alias + ".User01 = @user01");
				parameters.Add(DalFactory.GetDbParameter("@user01", SqlDbType.NVarChar, user01));
			}
			if (user02 != null)
			{
				filters.Add(mWcfToolGetter.Alias + ".User02 = @user02");
				parameters.Add(DalFactory.GetDbParameter("@user02", SqlDbType.NVarChar, user02));
			}
			if (tag != null)
			{
				// Tags live in a separate joined table, addressed through TagAlias rather than the
				// tool alias.
				filters.Add(mWcfToolGetter.TagAlias + ".Tag = @tag");
				parameters.Add(DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, tag));
			}
			if (colorTag != null)
			{
				filters.Add(mWcfToolGetter.Alias + ".ColorTag = @colorTag");
				parameters.Add(DalFactory.GetDbParameter("@colorTag", SqlDbType.Int, colorTag));
			}
			if (isIssued != null)
			{
				filters.Add(mWcfIssuedToolDisplayGetter.GetIsIssuedFilterString(isIssued.Value));
			}

			List<DataObjects.ToolWithRelationshipInfo> result;

			// With isIssued set, the issued-tool filter getter is added to the maintenance and
			// status queries for the length of the call, because those join only tools and their
			// side table; this lets the same filter apply there.
			if (isIssued != null)
			{
				var wrapper = IncludeIssuedToolsFilteringGetterWrapper(() =>
					ExtendedFilteringWrapper(extendedFiltering, () => GetAll(offset, limit, additionalJoins: additionalJoins, filters: filters, parameters: parameters), filters, parameters, additionalJoins));
				// Item1 is the page of tools, and Item2 becomes the out count.
				result = wrapper.Item1;
				count = wrapper.Item2;
			}
			else
			{
				var wrapper = ExtendedFilteringWrapper(extendedFiltering, () =>
					GetAll(offset, limit, additionalJoins: additionalJoins, filters: filters, parameters: parameters), filters, parameters, additionalJoins);
				result = wrapper.Item1;
				count = wrapper.Item2;
			}

			return result;
		}

		/// <summary>
		/// One tool can span several rows, one per child, so single-item reads also go through the
		/// multi-row extractor.
		/// </summary>
		protected override bool SingleItemRequiresMutipleReads => true;

		public override DataObjects.ToolWithRelationshipInfo ExtractFromDataReader(DbDataReader dr)
		{
			// Only the multi-row overload is supported.
			throw new NotSupportedException();
		}

		/// <summary>
		/// A row whose tool ID differs from lastItem's starts a new item, with the parent link and
		/// issued state taken from that row and both flags left false for the multi-queries to set.
		/// A row with the same ID reuses lastItem. Either way, the row's child link, if present, is
		/// appended to Children. Example: rows (tool 5, child 7), (tool 5, child 8), (tool 6, no
		/// child) give two items, tool 5 with two children and tool 6 with none.
		/// </summary>
		public override DataObjects.ToolWithRelationshipInfo ExtractFromDataReader(DbDataReader dr, List<DataObjects.ToolWithRelationshipInfo> items, DataObjects.ToolWithRelationshipInfo lastItem)
		{
			DataObjects.ToolWithRelationshipInfo item;
			var toolId = mWcfToolGetter.ExtractIdFromDataReader(dr);
			if (lastItem == null ? toolId != null : lastItem.Tool.ID != toolId)
			{
				item = new DataObjects.ToolWithRelationshipInfo(
						 tool: mWcfToolGetter.ExtractFromDataReader(dr),
						 isIssued: mWcfIssuedToolDisplayGetter.ExtractFromDataReader(dr) != null,
						 hasMaintenances: false,
						 hasStatus: false,
						 parent: mWcfToolsParentGetter.ExtractFromDataReader(dr),
						 children: new ToolControlSystem.Wcf.WcfToolsParentChild[0]);
				items.Add(item);
			}
			else
			{
				item = lastItem;
			}
			var childTool = mWcfToolsChildGetter.ExtractFromDataReader(dr);
			if (childTool != null && !item.Children.Any(c => c.Id == childTool.ChildId))
			{
				var c = item.Children.ToList();
				c.Add(childTool);
				item.Children = c.ToArray();
			}
			return item;
		}

		/// <summary>
		/// Fetches the item built by the main query by its tool ID and sets HasMaintenances only
		/// from the first row of each tool. Later rows of the same tool, from further maintenance
		/// matches, return lastItem unchanged.
		/// </summary>
		private DataObjects.ToolWithRelationshipInfo ExtractFromDataReader_HasMaintenances(DbDataReader dr, IDictionary<int, DataObjects.ToolWithRelationshipInfo> itemDictionary, DataObjects.ToolWithRelationshipInfo lastItem)
		{
			DataObjects.ToolWithRelationshipInfo item;
			var toolId = mWcfToolGetter.ExtractIdFromDataReader(dr);
			if (lastItem == null ? toolId != null : lastItem.Tool.ID != toolId)
			{
				item = itemDictionary[toolId.Value];
				item.HasMaintenances = mWcfToolMaintenanceGetter.ExtractFromDataReader(dr) != null;
			}
			else
			{
				item = lastItem;
			}
			return item;
		}

		/// <summary>
		/// Same pattern as the maintenance extractor, with HasStatus set from the first status row
		/// of each tool.
		/// </summary>
		private DataObjects.ToolWithRelationshipInfo ExtractFromDataReader_HasStatus(DbDataReader dr, IDictionary<int, DataObjects.ToolWithRelationshipInfo> itemDictionary, DataObjects.ToolWithRelationshipInfo lastItem)
		{
			DataObjects.ToolWithRelationshipInfo item;
			var toolId = mWcfToolGetter.ExtractIdFromDataReader(dr);
			if (lastItem == null ? toolId != null : lastItem.Tool.ID != toolId)
			{
				item = itemDictionary[toolId.Value];
				item.HasStatus = mWcfToolStatusGetter.ExtractFromDataReader(dr) != null;
			}
			else
			{
				item = lastItem;
			}
			return item;
		}
	}
}
