using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// The master tools in each category (Categories_MasterTools), as relations with Id1 the category and Id2 the master tool.
    /// </summary>
    public class CategoryMasterToolsDb : AbstractIdRelationDb
    {
        public CategoryMasterToolsDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            LogLinks((category, masterTool) => CategoryLogBuilder.MasterToolAdded(logInfo.LogTime, logInfo.EmployeeId, category, masterTool),
                (category, masterTool) => CategoryLogBuilder.MasterToolRemoved(logInfo.LogTime, logInfo.EmployeeId, category, masterTool));
        }

        public CategoryMasterToolsDb(DbConnection dbConnection) : base(dbConnection, "Categories_MasterTools", "CategoryId", "MasterToolId")
        {
        }

        public List<int> GetMasterToolsForCategory(int id) => GetId2s(id);

        public List<int> GetCategoriesForMasterTool(int id) => GetId1s(id);

        /// <summary>
        /// Replaces the category's master tools; an empty list empties the category.
        /// </summary>
        public List<WcfEventLog> UpdateMasterToolsForCategory(int categoryId, IEnumerable<int> masterToolIds) => ReplaceId2s(categoryId, masterToolIds ?? Enumerable.Empty<int>());
    }
}
