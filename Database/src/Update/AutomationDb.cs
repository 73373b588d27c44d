/*
 * Stores automations in the Automations table: a name, the trigger action as its int value, and
 * two serialized texts as NVarChar. Add, Update and Delete each issue one command through
 * DbCommandHelper, with Values shared by Add and Update so both write the same four columns.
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
    /// Automations: a trigger action with its serialized conditions and actions.
    /// </summary>
    public class AutomationDb : IDbUpdaterFull<WcfAutomation>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public AutomationDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// The ID column is not among these values; the key is passed separately, so Update never
        /// rewrites it.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfAutomation item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("Name", SqlDbType.NVarChar, item.Name),
                ("TriggerAction", SqlDbType.Int, (int)item.TriggerAction),
                ("ConditionalSerialized", SqlDbType.NVarChar, item.ConditionalSerialized),
                ("ActionSerialized", SqlDbType.NVarChar, item.ActionSerialized)
            };
        }

        public void Add(WcfAutomation item)
        {
            // The Id returned by Insert replaces item.Id, so callers read the stored key from the
            // item afterwards.
            item.Id = Insert(mDbConnection, "Automations", mUseIdentityPK, "ID", item.Id, Values(item));
        }

        public void Update(WcfAutomation item)
        {
            DbCommandHelper.Update(mDbConnection, "Automations", ("ID", SqlDbType.Int, item.Id), Values(item));
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "Automations", "ID", id);
        }
    }
}
