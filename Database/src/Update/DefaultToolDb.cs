/*
 * Reads nothing and writes WcfDefaultTool objects into the DefaultTools table over one connection
 * shared by all calls. Values builds the non-key column list that both the single Add and Update
 * send, so those two paths stay in step. The bulk Add keeps its own column list, with ID first,
 * which must follow the same order as its row lambda.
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
    /// DefaultTools: the part numbers a device creates tools for, each with its default master tool.
    /// </summary>
    public class DefaultToolDb : IDbUpdaterFull<WcfDefaultTool>, IDbUpdaterBulk<WcfDefaultTool>
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// Given to Insert on every single Add, together with the item's current Id.
        /// </summary>
        private readonly bool mUseIdentityPK;

        public DefaultToolDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// ID is left out, so Update can use it as the key and Add can pass it separately.
        /// IssueBehavior is stored as its integer value.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfDefaultTool item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("PartNumber", SqlDbType.NVarChar, item.PartNumber),
                ("Description", SqlDbType.NVarChar, item.Description),
                ("MasterIdDefault", SqlDbType.Int, item.MasterIdDefault),
                ("IssueBehavior", SqlDbType.Int, (int)item.IssueBehavior)
            };
        }

        public void Add(WcfDefaultTool item)
        {
            // Whatever Insert returns becomes item.Id, so the caller's object carries the key used
            // for the row.
            item.Id = Insert(mDbConnection, "DefaultTools", mUseIdentityPK, "ID", item.Id, Values(item));
        }

        /// <summary>
        /// Bulk path; every default tool must already carry its Id.
        /// </summary>
        public void Add(List<WcfDefaultTool> items)
        {
            // Names, types and the row lambda must line up position by position. The fifth column,
            // IssueBehavior, takes the enum cast to int, as Values does.
            BulkInsert(mDbConnection, "DefaultTools", items,
                new[] { ("ID", typeof(int)), ("PartNumber", typeof(string)), ("Description", typeof(string)), ("MasterIdDefault", typeof(int)), ("IssueBehavior", typeof(int)) },
                i => new object[] { i.Id, i.PartNumber, i.Description, i.MasterIdDefault, (int)i.IssueBehavior });
        }

        public void Update(WcfDefaultTool item)
        {
            // Matches on ID and writes every column from Values.
            DbCommandHelper.Update(mDbConnection, "DefaultTools", ("ID", SqlDbType.Int, item.Id), Values(item));
        }
    }
}
