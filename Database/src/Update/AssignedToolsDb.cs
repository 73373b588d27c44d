/*
 * Maintains the AssignedTools link table, which pairs tools with employees, with Id1 holding the
 * tool id and Id2 the employee id. Single rows are written with a parameterized INSERT, and lists
 * go through DalFactory.BulkInsert using a DataTable built to match. UpdateEmployeesAssignedToTool
 * replaces a tool's whole set of employees by deleting and then re-adding, while
 * ClearToolsAssignedToEmployee only deletes.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class AssignedToolsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        public AssignedToolsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation assignedTool)
        {
            using (var command = DalFactory.GetDbCommand(
            @"INSERT INTO AssignedTools (ToolId, EmployeeId)
            VALUES (@toolId, @employeeId)", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, assignedTool.Id1));
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, assignedTool.Id2));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Columns are named after the AssignedTools columns and filled in the same order, tool
        /// then employee. An empty list still passes an empty table to BulkInsert.
        /// </summary>
        public void Add(List<WcfIdRelation> assignedTools)
        {
            using (var newTable = new DataTable())
            {
                newTable.Columns.Add("ToolId", typeof(int));
                newTable.Columns.Add("EmployeeId", typeof(int));

                for (var i = 0; i < assignedTools.Count; i++)
                {
                    newTable.Rows.Add(assignedTools[i].Id1, assignedTools[i].Id2);
                }

                DalFactory.BulkInsert(mDbConnection, "AssignedTools", newTable);
            }
        }

        public void UpdateEmployeesAssignedToTool(int toolId, List<int> employeeIds)
        {
            // The delete runs first so that the new list fully replaces the old one, and an empty
            // list leaves the tool with no employees. The delete and the add are separate
            // commands, so if the add fails, the tool stays cleared.
            using (var command = DalFactory.GetDbCommand(
            @"DELETE FROM AssignedTools WHERE toolId = @toolId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                command.ExecuteNonQuery();
            }

            // One id uses the single-row insert and more than one uses the bulk path. For example,
            // toolId 7 with ids [3, 5] adds the rows (7,3) and (7,5). Duplicate ids are inserted
            // as given.
            if (employeeIds.Count == 1)
            {
                Add(new WcfIdRelation()
                {
                    Id1 = toolId,
                    Id2 = employeeIds[0],
                });
            }
            else if (employeeIds.Count > 1)
            {
                Add(employeeIds.Select(ei => new WcfIdRelation() { Id1 = toolId, Id2 = ei }).ToList());
            }
        }

        public void ClearToolsAssignedToEmployee(int employeeId)
        {
            using (var command = DalFactory.GetDbCommand(
            @"DELETE FROM AssignedTools WHERE employeeId = @employeeId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                command.ExecuteNonQuery();
            }
        }
    }
}
