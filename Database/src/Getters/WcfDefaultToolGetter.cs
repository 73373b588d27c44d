/*
 * Reads default tool rows from the DefaultTools table and maps each one to a WcfDefaultTool
 * through ExtractFromDataReader. Each query method builds SQL filter text and a parameter list,
 * then hands them to the inherited GetDbQuery and Get, or to GetAll. The single-row lookup reuses
 * the part number and issue behavior filter.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfDefaultToolGetter : AbstractGetter<WcfDefaultTool>
    {
        protected override List<string> ColumnNames { get; } = new List<string> { "ID", "PartNumber", "Description", "MasterIdDefault", "IssueBehavior" };

        public WcfDefaultToolGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table
        {
            get { return "DefaultTools"; }
        }

        protected override string LocalAlias
        {
            get { return "dt"; }
        }

        public WcfDefaultTool GetByPartNumberAndIssueBehavior(string partNumber, IssueBehavior issueBehavior)
        {
            // Returns the last row of the filtered list, or null when nothing matches; which row
            // is last depends on the order the inherited query returns.
            return FilterByPartNumberAndIssueBehavior(partNumber, issueBehavior).LastOrDefault();
        }

        public List<WcfDefaultTool> FilterByPartNumberAndIssueBehavior(string partNumber, IssueBehavior issueBehavior)
        {
            var filters = new List<string>
            {
                "(" + Alias + ".PartNumber = @partNumber AND " + Alias + ".IssueBehavior = @issueBehavior)"
            };

            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@partNumber", SqlDbType.NVarChar, partNumber ?? string.Empty),
                DalFactory.GetDbParameter("@issueBehavior", SqlDbType.Int, issueBehavior)
            };

            return Get(GetDbQuery(filters), parameters);
        }

        public List<WcfDefaultTool> FilterByNonLocalIdsAssignedToTools()
        {
            // DISTINCT keeps each default tool to one joined row, however many Tools rows refer to
            // it.
            var additionalJoins = "INNER JOIN (SELECT DISTINCT DefaultToolID FROM Tools) q ON " + Alias + ".ID = q.DefaultToolID";
            // The 100000 threshold is written straight into the SQL, so the query needs no
            // parameters and gets an empty list.
            var filters = string.Format("{0}.ID >= {1}", Alias, 100000);
            return Get(GetDbQuery(filters, additionalJoins), new List<DbParameter>(0));
        }

        public List<WcfDefaultTool> GetAll(int offset, int limit, string partNumber, int? issuebehavior, out int count)
        {
            var filters = new List<string>();
            var parameters = new List<DbParameter>();
            // Here a null part number drops the filter entirely, unlike
            // FilterByPartNumberAndIssueBehavior, which matches an empty PartNumber instead.
            if (partNumber != null)
            {
                filters.Add("PartNumber = @partNumber");
                parameters.Add(DalFactory.GetDbParameter("@partNumber", SqlDbType.NVarChar, partNumber));
            }
            if (issuebehavior.HasValue)
            {
                filters.Add("IssueBehavior = @issueBehavior");
                parameters.Add(DalFactory.GetDbParameter("@issueBehavior", SqlDbType.Int, issuebehavior));
            }

            return GetAll(offset, limit, out count, null, filters, null, parameters);
        }

        public override WcfDefaultTool ExtractFromDataReader(DbDataReader dr)
        {
            var validationValue = ReadNullableInt(dr, "ID");
            // A null ID yields null instead of an object.
            if (!validationValue.HasValue) return null;

            return new WcfDefaultTool(
                validationValue.Value,
                ReadString(dr, "PartNumber"),
                ReadString(dr, "Description"),
                ReadInt(dr, "MasterIdDefault"),
                (IssueBehavior)ReadInt(dr, "IssueBehavior"));
        }
    }
}
