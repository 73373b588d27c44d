/*
 * Manages employee group membership in Employees_Groups through AbstractIdRelationDb, with
 * EmployeeId as Id1 and GroupId as Id2. The LogInfo constructor adds callbacks that log each link
 * added or removed, each with the employee's home location. The two replace methods differ only in
 * which side stays fixed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Database.ChangeLogging;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Group membership in Employees_Groups, as relations with Id1 the employee and Id2 the group.
    /// </summary>
    public class EmployeesGroupsDb : AbstractIdRelationDb
    {
        public EmployeesGroupsDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            LogLinks((employee, group) => EmployeeLogBuilder.GroupAdded(logInfo.LogTime, logInfo.EmployeeId, employee, HomeLocationId(logInfo.DbConnection, "Employees", employee), group),
                (employee, group) => EmployeeLogBuilder.GroupRemoved(logInfo.LogTime, logInfo.EmployeeId, employee, HomeLocationId(logInfo.DbConnection, "Employees", employee), group));
        }

        public EmployeesGroupsDb(DbConnection dbConnection) : base(dbConnection, "Employees_Groups", "EmployeeId", "GroupId")
        {
        }

        /// <summary>
        /// The e-mail addresses of the group's active employees that have one.
        /// </summary>
        public List<string> GetEmployeeEmailsForGroup(int groupId)
        {
            // Deactivated employees and null addresses are filtered in SQL, and so are empty ones,
            // through the DalFactory.NOTEMPTY condition appended to e.Email.
            return Read(mDbConnection, @"SELECT e.Email FROM Employees_Groups eg INNER JOIN Employees e ON e.ID = eg.EmployeeId
WHERE eg.GroupId = @groupId AND e.Deactivated = 0 AND e.Email IS NOT NULL AND e.Email " + DalFactory.NOTEMPTY,
                r => Convert.ToString(r["Email"]), Param("@groupId", SqlDbType.Int, groupId));
        }

        /// <summary>
        /// The group stays fixed and its employees are replaced, so employeeIds become the new Id1
        /// values.
        /// </summary>
        public List<WcfEventLog> UpdateEmployeesForGroup(int groupId, List<int> employeeIds) => ReplaceId1s(groupId, employeeIds);

        /// <summary>
        /// The employee stays fixed and its groups are replaced, so groupIds become the new Id2
        /// values.
        /// </summary>
        public List<WcfEventLog> UpdateGroupsForEmployee(int employeeId, List<int> groupIds) => ReplaceId2s(employeeId, groupIds);
    }
}
