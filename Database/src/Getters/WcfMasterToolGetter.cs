/*
 * Reads master tools with their tag and user-defined fields, and offers queries filtered by part
 * number, issue behavior, tool, certification, category and id range. Each Filter method builds
 * filter strings, an optional join clause and parameters, passes them to GetDbQuery and runs Get.
 * AddFiltering instead appends to lists owned by the caller, and GetExtendedFilteringHandler
 * defers it as an Action for the one extended filter it recognises. The tag comes from a LEFT JOIN
 * on Tags aliased by TagAlias.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfMasterToolGetter : AbstractGetterWithUdf<WcfMasterTool>
    {
        /// <summary>
        /// These are the standard columns read below; Tag is not listed because it comes from the
        /// Tags join.
        /// </summary>
        protected override List<string> StandardColumnNames { get; } = new List<string> { "ID", "Deactivated", "PartNumber", "Description", "IssueBehavior", "ImageUpdated", "IssueUnit", "ReturnVerify", "IssueVerify", "DefaultTolerance", "RecordChildEvents", "StatusOnTemplateMismatch" };

        public WcfMasterToolGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, UserDefinedFieldTargets.MasterTools, udfCache, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table { get; } = "MasterTools";
        protected override string LocalAlias { get; } = "mt";
        /// <summary>
        /// Derived from Alias, so nested instances get distinct aliases; the same string serves as
        /// the Tags table alias and as the alias of the selected tag column.
        /// </summary>
        public string TagAlias { get { return Alias + "_Tag"; } }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            var returnList = new List<IQueryBuilder>();
            // The LEFT JOIN keeps master tools that have no tag; a master tool with several tags
            // appears in several rows.
            returnList.Add(new BasicQueryBuilder($"LEFT JOIN Tags as {TagAlias} ON {TagAlias}.MasterToolID = {Alias}.ID", TagAlias + ".Tag AS " + Alias + "_Tag"));
            return returnList;
        }

        internal override Action GetExtendedFilteringHandler(string parameterRoot, List<string> parameterResidualPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
        {
            // Only a flat parameter name is handled; any residual path returns null, as does any
            // root other than description_search.
            if (parameterResidualPath.Count > 0)
            {
                return null;
            }

            string description_search = null;

            switch (parameterRoot)
            {
                case "description_search":
                    description_search = filterValue;
                    break;
                default:
                    return null;
            }

            // The returned Action appends the filter only when it is invoked, using the caller's
            // captured lists.
            return () => AddFiltering(filters, parameters, additionalJoins, description_search: description_search);
        }

        /// <summary>
        /// Each non-null argument appends one filter and its parameter; with all defaults nothing
        /// is added. Parameter names are fixed strings.
        /// </summary>
        internal void AddFiltering(List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, bool? deactivated = null, string partNumber = null, int? issueBehavior = null, int? returnVerify = null, int? issueVerify = null, string tag = null, string description_search = null)
        {
            if (deactivated.HasValue)
            {
                filters.Add(Alias + ".Deactivated = @deactivated");
                parameters.Add(DalFactory.GetDbParameter("@deactivated", System.Data.SqlDbType.Bit, deactivated));
            }

            if (partNumber != null)
            {
                filters.Add(Alias + ".PartNumber = @partNumber");
                parameters.Add(DalFactory.GetDbParameter("@partNumber", System.Data.SqlDbType.NVarChar, partNumber));
            }

            if (issueBehavior.HasValue)
            {
                filters.Add(Alias + ".IssueBehavior = @issuebehavior");
                parameters.Add(DalFactory.GetDbParameter("@issuebehavior", SqlDbType.Int, issueBehavior));
            }

            if (returnVerify.HasValue)
            {
                filters.Add(Alias + ".ReturnVerify = @returnVerify");
                parameters.Add(DalFactory.GetDbParameter("@returnVerify", SqlDbType.Int, returnVerify));
            }

            if (issueVerify.HasValue)
            {
                filters.Add(Alias + ".IssueVerify = @issueVerify");
                parameters.Add(DalFactory.GetDbParameter("@issueVerify", SqlDbType.Int, issueVerify));
            }

            if (tag != null)
            {
                // Filters on the joined Tags alias, so it depends on the join from
                // GetJoinedGetters being part of the query.
                filters.Add(TagAlias + ".Tag = @tag");
                parameters.Add(DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, tag));
            }

            if (description_search != null)
            {
                // The value goes to LIKE unchanged, so wildcards such as % must already be in the
                // argument for a partial match.
                filters.Add(Alias + ".Description LIKE @description_search");
                parameters.Add(DalFactory.GetDbParameter("@description_search", SqlDbType.NVarChar, description_search));
            }
        }

        public List<WcfMasterTool> FilterByNonLocalIdsAssignedToTools()
        {
            var joinClause = $@"INNER JOIN Tools ON Tools.MasterToolID = {Alias}.Id";
            // Selects ids of 100000 and above; the INNER JOIN restricts the result to master tools
            // referenced by Tools.
            var filterClauses = new List<string> { $"{Alias}.ID >= {100000}" };
            var parameters = new List<DbParameter>(0);
            return Get(GetDbQuery(filterClauses, joinClause), parameters);
        }

        public List<WcfMasterTool> FilterByLocalIdsNotReferencedByDefaultAndAssignedToTools()
        {
            // The LEFT JOIN to DefaultTools combined with defaultTools.Id IS NULL keeps only
            // master tools that no default tool names as MasterIdDefault. Together with Id below
            // 100000, this covers the range below the one used by the previous method.
            var joinClause = $"INNER JOIN Tools ON Tools.MasterToolID = {Alias}.Id\nLEFT JOIN DefaultTools defaultTools ON defaultTools.MasterIdDefault = {Alias}.Id";
            var filterClauses = new List<string> { $"{Alias}.ID < {100000}", "defaultTools.Id IS NULL" };
            var parameters = new List<DbParameter>(0);
            return Get(GetDbQuery(filterClauses, joinClause), parameters);
        }

        public List<WcfMasterTool> FilterByPartNumberAndIssueBehavior(string partNumber, IssueBehavior issueBehavior, bool includeDeactivated = false)
        {
            // Column names come from nameof on WcfMasterTool properties, so renaming a property
            // changes the SQL; the issue behavior parameter is named @issueBehavior.
            var filterClauses = new List<string> { $"{Alias}.{nameof(WcfMasterTool.PartNumber)} = @partNumber", $"{Alias}.{nameof(WcfMasterTool.IssueBehavior)} = @{nameof(issueBehavior)}" };
            if (!includeDeactivated)
            {
                // Deactivated master tools are excluded unless includeDeactivated is true.
                filterClauses.Add($"{Alias}.{nameof(WcfMasterTool.Deactivated)} = 0");
            }

            // The IssueBehavior enum value is passed as the Int parameter.
            var parameters = new List<DbParameter>() {
                DalFactory.GetDbParameter("@partNumber", System.Data.SqlDbType.NVarChar, partNumber),
                DalFactory.GetDbParameter($"@{nameof(issueBehavior)}", System.Data.SqlDbType.Int, issueBehavior),
            };
            return Get(GetDbQuery(filterClauses), parameters);
        }

        public WcfMasterTool GetByToolId(int toolId)
        {
            var joinClause = $@"INNER JOIN Tools ON Tools.MasterToolID = {Alias}.Id";
            var filterClauses = new List<string> { "Tools.ID = @toolId" };
            var parameters = new List<DbParameter>
            {
              DalFactory.GetDbParameter("@toolId", System.Data.SqlDbType.Int, toolId)
            };
            // Returns the first match, or null when no tool has that id.
            return Get(GetDbQuery(filterClauses, joinClause), parameters).FirstOrDefault();
        }

        public List<WcfMasterTool> FilterByCertificationId(int certificationId)
        {
            // The certification id is part of the join condition, so the INNER JOIN alone
            // restricts the result and no WHERE filters are passed.
            var joinClause = $@"INNER JOIN MasterTools_Certifications mtc ON {Alias}.ID = mtc.MasterToolID AND mtc.CertificationID = @certificationID";
            var parameters = new List<DbParameter> {
                DalFactory.GetDbParameter("@certificationID", SqlDbType.Int, certificationId)
            };

            return Get(GetDbQuery(null, joinClause), parameters);
        }

        public List<WcfMasterTool> FilterByCategoryId(int categoryId)
        {
            // Same pattern as FilterByCertificationId, through Categories_MasterTools.
            var joinClause = $@"INNER JOIN Categories_MasterTools cmt ON {Alias}.ID = cmt.MasterToolId AND cmt.CategoryId = @categoryId";
            var parameters = new List<DbParameter> {
                DalFactory.GetDbParameter("@categoryId", SqlDbType.Int, categoryId)
            };

            return Get(GetDbQuery(null, joinClause), parameters);
        }

        public List<WcfMasterTool> FilterByHasActiveInventoryAndImage()
        {
            // Keeps master tools that have an image timestamp and at least one row in Tools;
            // EXISTS avoids producing one result row per tool, and no parameters are needed.
            var filterClause = $"\r\n{Alias}.ImageUpdated IS NOT NULL AND\r\nEXISTS (SELECT 1 FROM Tools WHERE Tools.MasterToolID = {Alias}.ID)";
            return Get(GetDbQuery(filterClause), null);
        }

        public override WcfMasterTool ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID yields null.
            var id = ReadNullableInt(dr, "ID");
            if (!id.HasValue)
            {
                return null;
            }

            // IssueBehavior is cast from its stored int, and Tag is read from the Tags join column
            // rather than from MasterTools; user-defined fields are read against this getter's
            // UserDefinedFields.
            return new WcfMasterTool
            {
                Id = id.Value,
                Deactivated = ReadBoolean(dr, nameof(WcfMasterTool.Deactivated)),
                PartNumber = ReadString(dr, nameof(WcfMasterTool.PartNumber)),
                Description = ReadString(dr, nameof(WcfMasterTool.Description)),
                IssueBehavior = (IssueBehavior)ReadInt(dr, nameof(WcfMasterTool.IssueBehavior)),
                ImageUpdated = ReadNullableDateTime(dr, nameof(WcfMasterTool.ImageUpdated)),
                IssueUnit = ReadNullableInt(dr, nameof(WcfMasterTool.IssueUnit)),
                ReturnVerify = ReadNullableInt(dr, nameof(WcfMasterTool.ReturnVerify)),
                IssueVerify = ReadNullableInt(dr, nameof(WcfMasterTool.IssueVerify)),
                Tag = ReadString(dr, nameof(WcfMasterTool.Tag)),
                DefaultTolerance = ReadNullableInt(dr, nameof(WcfMasterTool.DefaultTolerance)),
                RecordChildEvents = ReadBoolean(dr, nameof(WcfMasterTool.RecordChildEvents)),
                StatusOnTemplateMismatch = ReadBoolean(dr, nameof(WcfMasterTool.StatusOnTemplateMismatch)),
                UserDefinedFields = ReadUserDefinedFields(dr, this.UserDefinedFields)
            };
        }
    }
}
