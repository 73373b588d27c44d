/*
 * Keeps issue rules keyed by category and sums, per rule, the quantities of one employee's tools
 * whose master tool belongs to the rule's category. The two public stat methods differ only in the
 * SQL fragment that picks the employee's tools, which GetStats joins through
 * Categories_MasterTools.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Issue rules, one per category (IssueRules, keyed by CategoryId).
    /// </summary>
    public class IssueRuleDb : IDbUpdaterFull<WcfIssueRule>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        public IssueRuleDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIssueRule item)
        {
            // No identity flag or key column is passed, so the row is written with the caller's
            // CategoryId as given.
            Insert(mDbConnection, "IssueRules", ("CategoryId", SqlDbType.Int, item.CategoryId), ("Name", SqlDbType.NVarChar, item.Name),
                ("RuleSerialized", SqlDbType.NVarChar, item.RuleSerialized));
        }

        public void Update(WcfIssueRule item)
        {
            // CategoryId is the key column, so only Name and RuleSerialized are changed.
            DbCommandHelper.Update(mDbConnection, "IssueRules", ("CategoryId", SqlDbType.Int, item.CategoryId),
                ("Name", SqlDbType.NVarChar, item.Name), ("RuleSerialized", SqlDbType.NVarChar, item.RuleSerialized));
        }

        public void Delete(int categoryId)
        {
            DbCommandHelper.Delete(mDbConnection, "IssueRules", "CategoryId", categoryId);
        }

        private List<WcfIssueRuleStat> GetStats(string toolsOfEmployee, int employeeId, int locationId)
        {
            return Read(mDbConnection, $@"SELECT ir.CategoryId, ir.Name, SUM(tools.Quantity) AS Quantity
FROM IssueRules ir
INNER JOIN Categories_MasterTools cmt ON cmt.CategoryId = ir.CategoryId
INNER JOIN ({toolsOfEmployee}) tools ON tools.MasterToolID = cmt.MasterToolId
GROUP BY ir.CategoryId, ir.Name",
                r => new WcfIssueRuleStat { CategoryId = Convert.ToInt32(r["CategoryId"]), Name = DbCommandHelper.String(r, "Name"), Quantity = Convert.ToDecimal(r["Quantity"]) },
                Param("@employeeId", SqlDbType.Int, employeeId), Param("@locationId", SqlDbType.Int, locationId));
        }

        /// <summary>
        /// For each issue rule, the quantity of its category's tools issued to the employee.
        /// </summary>
        public List<WcfIssueRuleStat> GetIssueRuleIssuedStats(int employeeId, int locationId)
        {
            return GetStats(@"SELECT t.MasterToolID, it.Quantity FROM IssuedTools it INNER JOIN Tools t ON t.ID = it.ToolID
WHERE it.EmployeeID = @employeeId", employeeId, locationId);
        }

        /// <summary>
        /// For each issue rule, the quantity of its category's tools at the location that are
        /// assigned to the employee and not issued.
        /// </summary>
        public List<WcfIssueRuleStat> GetIssueRuleAssignedNotIssuedStats(int employeeId, int locationId)
        {
            // A tool counts here only when it is active, at the location, and has no IssuedTools
            // row for anyone; its own Quantity column is summed.
            return GetStats(@"SELECT t.MasterToolID, t.Quantity FROM AssignedTools at INNER JOIN Tools t ON t.ID = at.ToolId
WHERE at.EmployeeId = @employeeId AND t.DeviceLocationID = @locationId AND t.Deactivated = 0
  AND NOT EXISTS (SELECT 1 FROM IssuedTools it WHERE it.ToolID = t.ID)", employeeId, locationId);
        }
    }
}
