using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Group membership in Employees_Groups, as relations with Id1 the employee and Id2 the group.
    /// </summary>
    public class EmployeesGroupsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// For the service database. Membership changes have no event type of their own, so the
        /// Update methods return no events either way.
        /// </summary>
        public EmployeesGroupsDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
        }

        public EmployeesGroupsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "Employees_Groups", ("EmployeeId", SqlDbType.Int, relation.Id1), ("GroupId", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "Employees_Groups", relations, new[] { ("EmployeeId", typeof(int)), ("GroupId", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT EmployeeId, GroupId FROM Employees_Groups",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["EmployeeId"]), Id2 = Convert.ToInt32(r["GroupId"]) });
        }

        /// <summary>
        /// The e-mail addresses of the group's active employees that have one.
        /// </summary>
        public List<string> GetEmployeeEmailsForGroup(int groupId)
        {
            return Read(mDbConnection, @"SELECT e.Email FROM Employees_Groups eg INNER JOIN Employees e ON e.ID = eg.EmployeeId
WHERE eg.GroupId = @groupId AND e.Deactivated = 0 AND e.Email IS NOT NULL AND e.Email " + DalFactory.NOTEMPTY,
                r => Convert.ToString(r["Email"]), Param("@groupId", SqlDbType.Int, groupId));
        }

        /// <summary>
        /// Replaces the group's members with the given employees.
        /// </summary>
        public List<WcfEventLog> UpdateEmployeesForGroup(int groupId, List<int> employeeIds)
        {
            DbCommandHelper.Delete(mDbConnection, "Employees_Groups", "GroupId", groupId);
            Add(employeeIds.Distinct().Select(e => new WcfIdRelation { Id1 = e, Id2 = groupId }).ToList());
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Replaces the employee's groups with the given groups.
        /// </summary>
        public List<WcfEventLog> UpdateGroupsForEmployee(int employeeId, List<int> groupIds)
        {
            DbCommandHelper.Delete(mDbConnection, "Employees_Groups", "EmployeeId", employeeId);
            Add(groupIds.Distinct().Select(g => new WcfIdRelation { Id1 = employeeId, Id2 = g }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
