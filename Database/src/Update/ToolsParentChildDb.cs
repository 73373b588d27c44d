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
    /// Kit contents in ToolsParentChild: each child tool row names its parent and the kit's top
    /// parent (the outermost kit it sits in).
    /// </summary>
    public class ToolsParentChildDb : IDbUpdater<WcfToolsParentChild>, IDbUpdaterBulk<WcfToolsParentChild>, IDbDelete<WcfToolsParentChild>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mLeaveKits;

        /// <param name="leaveKits">A row without a child also takes its tool out of every kit (a deleted tool).</param>
        public ToolsParentChildDb(DbConnection dbConnection, bool leaveKits = false)
        {
            mDbConnection = dbConnection;
            mLeaveKits = leaveKits;
        }

        /// <summary>
        /// A row without a child is not stored: it clears the parent's previous children (the
        /// kits it sits in stay intact), and with leaveKits the tool leaves every kit as well.
        /// </summary>
        public void Add(WcfToolsParentChild item)
        {
            if (item.ChildId == null)
            {
                Execute(mDbConnection, "DELETE FROM ToolsParentChild WHERE ParentId = @toolId" + (mLeaveKits ? " OR ChildId = @toolId" : ""),
                    Param("@toolId", SqlDbType.Int, item.ParentId));
                return;
            }
            Insert(mDbConnection, "ToolsParentChild",
                ("ParentId", SqlDbType.Int, item.ParentId),
                ("ChildId", SqlDbType.Int, item.ChildId),
                ("LocationGenericsId", SqlDbType.Int, item.LocationGenericsId),
                ("TopParentId", SqlDbType.Int, item.TopParentId));
        }

        public void Add(List<WcfToolsParentChild> items)
        {
            BulkInsert(mDbConnection, "ToolsParentChild", items,
                new[] { ("ParentId", typeof(int)), ("ChildId", typeof(int)), ("LocationGenericsId", typeof(int)), ("TopParentId", typeof(int)) },
                i => new object[] { i.ParentId, i.ChildId, i.LocationGenericsId, i.TopParentId });
        }

        public void Delete(WcfToolsParentChild item)
        {
            Execute(mDbConnection, "DELETE FROM ToolsParentChild WHERE ParentId = @parentId AND (ChildId = @childId OR (ChildId IS NULL AND @childId IS NULL))",
                Param("@parentId", SqlDbType.Int, item.ParentId), Param("@childId", SqlDbType.Int, item.ChildId));
        }

        public void DeleteAllWithParentsAssignedToDeactivatedTools()
        {
            Execute(mDbConnection, "DELETE FROM ToolsParentChild WHERE ParentId IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }

        public List<int> GetChildIdListForParentId(int parentId)
        {
            return ReadInts(mDbConnection, "SELECT ChildId FROM ToolsParentChild WHERE ParentId = @parentId AND ChildId IS NOT NULL",
                Param("@parentId", SqlDbType.Int, parentId));
        }

        /// <summary>
        /// Sets every row's TopParentId to the outermost parent above it, following the parent
        /// links up until a parent that is not itself a child.
        /// </summary>
        public void RefreshAllTopParentIds()
        {
            var rows = Read(mDbConnection, "SELECT ParentId, ChildId, TopParentId FROM ToolsParentChild",
                r => (parentId: Convert.ToInt32(r["ParentId"]), childId: NullableInt(r, "ChildId"), topParentId: NullableInt(r, "TopParentId")));
            var parentOfChild = rows.Where(r => r.childId != null).GroupBy(r => r.childId.Value).ToDictionary(g => g.Key, g => g.First().parentId);

            foreach (var row in rows)
            {
                var top = row.parentId;
                var seen = new HashSet<int> { top };
                while (parentOfChild.TryGetValue(top, out var parent) && seen.Add(parent))
                    top = parent;
                if (row.topParentId != top)
                {
                    Execute(mDbConnection, "UPDATE ToolsParentChild SET TopParentId = @topParentId WHERE ParentId = @parentId AND (ChildId = @childId OR (ChildId IS NULL AND @childId IS NULL))",
                        Param("@topParentId", SqlDbType.Int, top), Param("@parentId", SqlDbType.Int, row.parentId), Param("@childId", SqlDbType.Int, row.childId));
                }
            }
        }
    }
}
