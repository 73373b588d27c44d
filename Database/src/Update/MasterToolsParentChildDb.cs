/*
 * Stores kit templates in MasterToolsParentChild, one row per child master tool that a parent
 * holds, with its generic location and its minimum and reload quantities. Rows are added singly or
 * in bulk with the same five columns, and removed by parent or by child.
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
    /// Kit templates (MasterToolsParentChild): the master tools a kit master tool holds.
    /// </summary>
    public class MasterToolsParentChildDb : IDbUpdater<WcfMasterToolParentChild>, IDbUpdaterBulk<WcfMasterToolParentChild>
    {
        private readonly DbConnection mDbConnection;

        public MasterToolsParentChildDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfMasterToolParentChild item)
        {
            Insert(mDbConnection, "MasterToolsParentChild", ("ParentId", SqlDbType.Int, item.ParentId), ("ChildId", SqlDbType.Int, item.ChildId),
                ("LocationGenericsId", SqlDbType.Int, item.LocationGenericsId), ("MinQuantity", SqlDbType.Decimal, item.MinQuantity),
                ("ReloadQuantity", SqlDbType.Decimal, item.ReloadQuantity));
        }

        public void Add(List<WcfMasterToolParentChild> items)
        {
            // The column order here must match the order of values in the row lambda below, or
            // values land in the wrong columns.
            BulkInsert(mDbConnection, "MasterToolsParentChild", items,
                new[] { ("ParentId", typeof(int)), ("ChildId", typeof(int)), ("LocationGenericsId", typeof(int)), ("MinQuantity", typeof(decimal)), ("ReloadQuantity", typeof(decimal)) },
                i => new object[] { i.ParentId, i.ChildId, i.LocationGenericsId, i.MinQuantity, i.ReloadQuantity });
        }

        /// <summary>
        /// Removes the whole template of a kit master tool, every child row at once.
        /// </summary>
        public void DeleteByParentId(int parentId)
        {
            DbCommandHelper.Delete(mDbConnection, "MasterToolsParentChild", "ParentId", parentId);
        }

        /// <summary>
        /// Removes this master tool from every kit template that holds it.
        /// </summary>
        public void DeleteByChildId(int childId)
        {
            DbCommandHelper.Delete(mDbConnection, "MasterToolsParentChild", "ChildId", childId);
        }
    }
}
