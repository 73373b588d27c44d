/*
 * Writes Categories rows, where a category is only an ID and a Name. Add stores the Id returned by
 * Insert back into the item; Update and Delete find the row by that ID.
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
    /// Categories rows (ID and Name).
    /// </summary>
    public class CategoryDb : IDbUpdaterFull<WcfCategory>, IDbDelete<WcfCategory>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public CategoryDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        public void Add(WcfCategory category)
        {
            category.Id = Insert(mDbConnection, "Categories", mUseIdentityPK, "ID", category.Id, ("Name", SqlDbType.NVarChar, category.Name));
        }

        public void Update(WcfCategory category)
        {
            // Only Name is rewritten, on the row matched by category.Id.
            DbCommandHelper.Update(mDbConnection, "Categories", ("ID", SqlDbType.Int, category.Id), ("Name", SqlDbType.NVarChar, category.Name));
        }

        public void Delete(WcfCategory category)
        {
            // Only category.Id is read, so the item's other fields need not match the stored row.
            DbCommandHelper.Delete(mDbConnection, "Categories", "ID", category.Id);
        }
    }
}
