/*
 * Builds and runs parameterised SQL lookups over the Tools table and turns each result row into a
 * WcfTool. Each query goes through the inherited GetDbQuery and Get pair. A method supplies a
 * filter (one string or a list of conditions), an optional extra join and its DbParameters.
 * GetJoinedGetters supplies two LEFT JOINs, one to ToolsParentChild for the parent ID and one to
 * Tags for the tag. ExtractFromDataReader reads the table columns plus those two joined values,
 * and single-result methods take the first entry of the list that Get returns.
 */
using Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfToolGetter : AbstractGetter<WcfTool>
    {
        #region Name Constants

        /// <summary>
        /// ParentId and Tag, which ExtractFromDataReader also reads, are absent from this list
        /// because they are selected by the joins built in GetToolsParentChildJoinedGetter and
        /// TagJoin.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>() { "ID", "Deactivated", "PocketID", "MasterToolID", "DefaultToolID", "HomeLocationID", "DeviceLocationID", "CustomerID", "SerialNumber", "User01", "User02", "Quantity", "QuantityThreshold", "ColorTag" };

        #endregion

        #region Constructors

        public WcfToolGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {}

        #endregion

        #region Properties

        public override string Table
        {
            get { return "Tools"; }
        }

        protected override string LocalAlias
        {
            get { return "t"; }
        }

        /// <summary>
        /// The table alias and the selected column alias are the same string: with an Alias of t,
        /// the Tags join is aliased t_Tag and its Tag column is selected as t_Tag too.
        /// </summary>
        public string TagAlias
        {
            get { return Alias + "_Tag"; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Both joins are LEFT JOINs, so a tool with no parent row or no tag row is still returned,
        /// with ParentId or Tag null.
        /// </summary>
        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            return new List<IQueryBuilder>{ GetToolsParentChildJoinedGetter(), TagJoin() };
        }

        #endregion

        #region Join Generators

        /// <summary>
        /// FilterByChildCandidates and FilterByChildrenOfTopParentRequiringCertification write this
        /// alias into their conditions directly, so it must match the alias the join below
        /// declares.
        /// </summary>
        private string ToolsParentChildAlias
        {
            get { return Alias + "_pc"; }
        }

        /// <summary>
        /// Joins the tool as the child side of ToolsParentChild and selects ParentId as
        /// Alias_ParentId, which ExtractFromDataReader reads back by the name ParentId.
        /// </summary>
        private IQueryBuilder GetToolsParentChildJoinedGetter()
        {
            return new BasicQueryBuilder(
                    "LEFT JOIN ToolsParentChild as " + ToolsParentChildAlias + " ON " + ToolsParentChildAlias + ".ChildId = " + Alias + ".ID",
                    ToolsParentChildAlias + ".ParentId AS " + Alias + "_ParentId",
                    null);
        }

        #endregion

        #region Custom Getters

        /// <summary>
        /// Delegates to the inherited GetByAlternate with the PocketID column.
        /// </summary>
        public WcfTool GetByPocketId(int pocketId)
        {
            return GetByAlternate("PocketID", pocketId);
        }

        public WcfTool GetByCustomerId(string customerId)
        {

            // A null, empty or whitespace-only ID returns null without touching the database.
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return null;
            }

            string dbTargetId = Alias + ".CustomerID = @customerId";
                

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId)
            };

            // FirstOrDefault gives null when no tool has this customer ID and the first row when
            // several do.
            return Get(GetDbQuery(dbTargetId, null), dbParams).FirstOrDefault();
        }

        public WcfTool GetByLegacyId(int legacyToolId, string serialNumber)
        {
            // The legacy table is joined only for this query, under the tool alias plus _lt, so it
            // does not collide with the standing joins.
            string dbLegacyJoin =
                "LEFT JOIN LegacyTools " + Alias + "_lt " +
                "ON " + Alias + "_lt.ToolID = " + Alias + ".ID";

            // A tool matches either by its own ID or by a legacy row with the same legacy ID and
            // serial number; for 42 with serial AB1, tool 42 matches, and so does any tool whose
            // legacy row holds 42 and AB1.
            string dbLegacyFilter =
                "(" +
                    Alias + ".ID = @targetId OR " +
                    "(" +
                        Alias + "_lt.LegacyID = @targetId AND " +
                        Alias + "_lt.SerialNumber = @serialNumber" +
                    ")" +
                ")";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@targetId", SqlDbType.Int, legacyToolId),
                DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber ?? (object)(DBNull.Value))
            };

            return Get(GetDbQuery(dbLegacyFilter, dbLegacyJoin), dbParams).FirstOrDefault();
        }

        public List<WcfTool> FilterByLocalId()
        {
            // Splits on the fixed threshold 100000, written into the SQL as a literal: IDs below
            // it come from here and IDs from it upward from FilterByNonLocalId, so every tool
            // falls in exactly one of the two lists.
            string filter = string.Format("{0}.ID < {1}", Alias, 100000);

            return Get(GetDbQuery(filter, null));
        }

        public List<WcfTool> FilterByNonLocalId()
        {
            string filter = string.Format("{0}.ID >= {1}", Alias, 100000);

            return Get(GetDbQuery(filter, null));
        }

        public List<WcfTool> FilterByMasterToolIsNotDefault()
        {
            // The INNER JOIN drops tools whose DefaultToolID has no DefaultTools row; of the rest,
            // a tool is kept when that default's MasterIdDefault differs from the tool's
            // MasterToolID.
            string dbJoin =
                "INNER JOIN DefaultTools " + Alias + "_dt " +
                "ON " + Alias + "_dt.ID = " + Alias + ".DefaultToolID";

            string dbFilter =
                "(" +
                    Alias + "_dt.MasterIdDefault" +
                    " <> " +
                    Alias + ".MasterToolID" +
                ")";

            return Get(GetDbQuery(dbFilter, dbJoin));
        }

        public List<WcfTool> FilterByLocationId(int locationId, bool includeDeactivated = false)
        {
            // Matches a tool when the LocationsClosure table pairs locationId as ancestor with the
            // tool's home location as descendant, rather than comparing the two IDs directly.
            string dbJoin =
                "INNER JOIN LocationsClosure as " + Alias + "_lc " +
                "ON " + Alias + "_lc.Descendant = " + Alias + ".HomeLocationID";

            List<string> dbFilterComponents = new List<string>()
            {
                Alias + "_lc.Ancestor = @locationId"
            };
            // Deactivated tools are dropped unless the caller asks for them; the next three
            // filters follow the same pattern.
            if (!includeDeactivated) dbFilterComponents.Add(Alias + ".Deactivated = 0");
            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId)
            };
            

            return Get(GetDbQuery(dbFilterComponents, dbJoin), dbParams);
        }

        public List<WcfTool> FilterByMasterToolId(int masterToolId, bool includeDeactivated = false)
        {
            List<string> dbFilterComponents = new List<string>()
            {
                Alias + ".MasterToolID = @masterToolId"
            };
            if (!includeDeactivated) dbFilterComponents.Add(Alias + ".Deactivated = 0");
            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@masterToolId", SqlDbType.Int, masterToolId)
            };

            return Get(GetDbQuery(dbFilterComponents), dbParams);
        }

        public List<WcfTool> FilterByDeviceLocationId(int deviceLocationId, bool includeDeactivated = false)
        {
            List<string> dbFilterComponents = new List<string>()
            {
                Alias + ".DeviceLocationId = @deviceLocationId"
            };
            if (!includeDeactivated) dbFilterComponents.Add(Alias + ".Deactivated = 0");
            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@deviceLocationId", SqlDbType.Int, deviceLocationId)
            };

            return Get(GetDbQuery(dbFilterComponents), dbParams);
        }

        public List<WcfTool> FilterByHomeLocationId(int homeLocationId, bool includeDeactivated = false)
        {
            List<string> dbFilterComponents = new List<string>()
            {
                Alias + ".HomeLocationId = @homeLocationId"
            };
            if (!includeDeactivated) dbFilterComponents.Add(Alias + ".Deactivated = 0");
            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@homeLocationId", SqlDbType.Int, homeLocationId)
            };

            return Get(GetDbQuery(dbFilterComponents), dbParams);
        }
        /// <summary>
        /// Lists tools that could be attached as children of parentTool. A candidate is active,
        /// shares the parent's device location and has the requested master tool. It is either
        /// unparented or already under this parent, is not the parent itself, and is not issued
        /// with the exclusive issue behaviour.
        /// </summary>
        public List<WcfTool> FilterByChildCandidates(int childMasterId, WcfTool parentTool)
        {
            // A null parent is logged and answered with an empty list rather than an exception.
            if (parentTool == null)
            {
                Log.Write(Log.Type.ERROR, "Unexpected NULL argument: parentTool ... returning empty list");
                return new List<WcfTool>();
            }
            string dbJoin =
                $@"LEFT JOIN IssuedTools {Alias}_it ON {Alias}_it.ToolID = {Alias}.ID";

            // The ChildId IS NULL test depends on the LEFT JOIN from
            // GetToolsParentChildJoinedGetter, which leaves ChildId null for a tool with no parent
            // row. The issue behaviour enum is written into the SQL as its integer value, and a
            // tool with no IssuedTools row passes through the IS NULL branch.
            List<string> dbFilterComponents = new List<string>()
            {
                $@"{Alias}.Deactivated = 0",
                $@"{Alias}.DeviceLocationID = @parentDeviceLocationId",
                $@"{Alias}.MasterToolID = @childMasterId",
                $@"({ToolsParentChildAlias}.ChildId IS NULL OR {ToolsParentChildAlias}.ParentId = @parentToolId)",
                // Ensure the current parent itself isn't listed as a candidate
                $@"{Alias}.Id <> @parentToolId",
                $@"({Alias}_it.IssueBehavior IS NULL OR {Alias}_it.IssueBehavior<> {(int)ToolControlSystem.Enums.ToolsIssueBehavior.IssuedExclusively})",
            };
            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@childMasterId", SqlDbType.Int, childMasterId),
                DalFactory.GetDbParameter("@parentDeviceLocationId", SqlDbType.Int, parentTool.DeviceLocationID),
                DalFactory.GetDbParameter("@parentToolId", SqlDbType.Int, parentTool.ID),
            };

            return Get(GetDbQuery(dbFilterComponents, dbJoin), dbParams);
        }
        /// <summary>
        /// Returns tools whose TopParentId in the ToolsParentChild join equals topParentToolId and
        /// whose master tool has at least one row in MasterTools_Certifications.
        /// </summary>
        public List<WcfTool> FilterByChildrenOfTopParentRequiringCertification(int topParentToolId)
        {
            // DISTINCT collapses a master tool with several certifications to one row, so each
            // tool is joined once rather than once per certification.
            string dbJoin =
                $@"
INNER JOIN
(
    SELECT DISTINCT mtc.MasterToolID 
    FROM MasterTools_Certifications mtc
) mtKit ON mtKit.MasterToolID = {Alias}.MasterToolID";

            List<string> dbFilterComponents = new List<string>()
            {
                $@"{ToolsParentChildAlias}.TopParentId = @topParentToolId",
            };

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@topParentToolId", SqlDbType.Int, topParentToolId),
            };

            return Get(GetDbQuery(dbFilterComponents, dbJoin), dbParams);
        }

        #endregion

        #region Misc

        /// <summary>
        /// Takes the ID from ExtractIdFromDataReader and hands off to the overload below.
        /// </summary>
        public override WcfTool ExtractFromDataReader(DbDataReader dr)
        {
            return ExtractFromDataReader(dr, ExtractIdFromDataReader(dr));
        }

        /// <summary>
        /// A null id yields null instead of a tool. Otherwise each column is read by name and
        /// passed to the WcfTool constructor in its own parameter order, which differs from
        /// ColumnNames: pocketId comes after the two location IDs.
        /// </summary>
        public WcfTool ExtractFromDataReader(DbDataReader dr, int? id)
        {
            if (id == null)
            {
                return null;
            }

            int _id = (int)id;
            bool deactivated = ReadBoolean(dr, "Deactivated");
            int? pocketId = ReadNullableInt(dr, "PocketID");
            int masterToolId = ReadInt(dr, "MasterToolID");
            int defaultToolId = ReadInt(dr, "DefaultToolID");
            int homeLocationId = ReadInt(dr, "HomeLocationID");
            int devLocationId = ReadInt(dr, "DeviceLocationID");
            int? parentId = ReadNullableInt(dr, "ParentId");
            string customerId = ReadString(dr, "CustomerID");
            string serialNumber = ReadString(dr, "SerialNumber");
            string user01 = ReadString(dr, "User01");
            string user02 = ReadString(dr, "User02");
            decimal quantity = ReadDecimal(dr, "Quantity");
            decimal? qtyThreshold = ReadNullableDecimal(dr, "QuantityThreshold");
            int? colorTag = ReadNullableInt(dr, "ColorTag");
            string tag = ReadString(dr, "Tag");

            return new WcfTool(_id, deactivated, masterToolId, defaultToolId, homeLocationId, devLocationId, pocketId, parentId, customerId, serialNumber, user01, user02, quantity, qtyThreshold, colorTag, tag);
        }
        #endregion

        /// <summary>
        /// Joins Tags on ToolID and selects Tag as Alias_Tag, which ExtractFromDataReader reads
        /// back by the name Tag.
        /// </summary>
        private IQueryBuilder TagJoin()
        {
            return new BasicQueryBuilder(
                "LEFT JOIN Tags as " + TagAlias + " ON " + TagAlias + ".ToolID = " + Alias + ".ID",
                TagAlias + ".Tag AS " + Alias + "_Tag",
                null);
        }
    }
}
