/*
 * Reads tool-to-employee assignments from AssignedTools as id pairs, with Id1 holding the tool id
 * and Id2 the employee id. The primary key and key filters use both columns. The three filter
 * methods each run the base query with one extra condition, and one of them adds a join.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ToolControlSystem.Wcf;
using System.Data.Common;
namespace Database.Getters
{
    public class AssignedToolsGetter : AbstractGetter<WcfIdRelation, WcfIdRelation>
    { 
        public override string Table { get; } = "AssignedTools";
        protected override string LocalAlias { get; } = "ate";
        protected override List<string> ColumnNames { get; } = new List<string> { "ToolId", "EmployeeId" };

        public AssignedToolsGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        /// <summary>
        /// Composite key over the aliased result columns, for example "ate_ToolId, ate_EmployeeId"
        /// when no alias is inherited.
        /// </summary>
        internal override string PrimaryKey => $"{Alias}_ToolId, {Alias}_EmployeeId";
        /// <summary>
        /// A null key turns both parameters into 0.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(WcfIdRelation key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>($"{Alias}.ToolId = @toolId", DalFactory.GetDbParameter("@toolId", SqlDbType.Int, key?.Id1 ?? 0)),
                new Tuple<string, DbParameter>($"{Alias}.EmployeeId = @employeeId", DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, key?.Id2 ?? 0))
            };
        }

        /// <summary>
        /// Returns every assignment of one employee.
        /// </summary>
        public List<WcfIdRelation> FilterByEmployeeId(int includedEmployeeId)
        {
            var filters = new List<string> { $"{Alias}.EmployeeId = @employeeId" };
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, includedEmployeeId) };
            return Get(GetDbQuery(filters), parameters);
        }

        /// <summary>
        /// Returns every employee assigned to one tool.
        /// </summary>
        public List<WcfIdRelation> FilterByToolId(int includedToolId)
        {
            var filters = new List<string> { $"{Alias}.ToolId = @toolId" };
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@toolId", SqlDbType.Int, includedToolId) };
            return Get(GetDbQuery(filters), parameters);
        }

        /// <summary>
        /// Joins Tools to filter assignments by the device location of the assigned tool; the
        /// filter applies to the Tools row, not to AssignedTools.
        /// </summary>
        public List<WcfIdRelation> FilterByToolDeviceLocationId(int toolDeviceLocationId)
        {
            string joins = $"INNER JOIN Tools t ON t.ID = {Alias}.ToolId";
            string filter = "t.DeviceLocationID = @toolDeviceLocationId";
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@toolDeviceLocationId", SqlDbType.Int, toolDeviceLocationId) };

            return Get(GetDbQuery(filter, joins), parameters);
        }

        /// <summary>
        /// A null tool id is read as no assignment on this row and yields null; otherwise the
        /// employee id is read as non-null.
        /// </summary>
        public override WcfIdRelation ExtractFromDataReader(DbDataReader dr)
        {
            var id1 = ReadNullableInt(dr, "ToolId");
            return id1 == null ? null : new WcfIdRelation { Id1 = id1.Value, Id2 = ReadInt(dr, "EmployeeId") };
        }
    }
}
