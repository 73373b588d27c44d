/*
 * Specializes the generic getter for tables keyed by a single integer ID column. It supplies the
 * primary-key filter and the aliased key name, plus helpers that ask the table for its largest ID
 * or for a next free local ID. Every query runs on the connection held by the base class against
 * its Table and Alias.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Database.Update;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public abstract class AbstractGetter<T_GET> : AbstractGetter<T_GET, int>
        where T_GET : class
    {
        protected AbstractGetter(DbConnection dbConnection, string inheritedAlias, string leftJoinToParent)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        { }

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>> { new Tuple<string, DbParameter>(Alias + ".ID = @targetId", DalFactory.GetDbParameter("@targetId", SqlDbType.Int, key)) };
        }

        /// <summary>
        /// The key name is the alias followed by "_ID", so alias "p" gives "p_ID".
        /// </summary>
        internal override string PrimaryKey => Alias + "_ID";

        public virtual int GetMaxId()
        {
            return GetMaxId("ID");
        }

        protected int GetMaxId(string idColumnName)
        {
            // COALESCE turns the NULL that MAX returns on an empty table into 0, so a caller
            // adding 1 gets 1 as the first id.
            using (var cmd = DalFactory.GetDbCommand($"SELECT COALESCE(MAX({idColumnName}),0) FROM {Table}", mDbConnection))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public virtual int GetNextAvailableLocalId()
        {
            return GetNextAvailableLocalId("ID");
        }

        protected int GetNextAvailableLocalId(string idColumnName)
        {
            // The SQL text comes from QueryStrings for this table and column, and its single
            // result is converted with Convert.ToInt32.
            var commandText = QueryStrings.NextAvailableLocalizedIDQuery(Table, idColumnName);
            using (var cmd = DalFactory.GetDbCommand(commandText, mDbConnection))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public int? ExtractIdFromDataReader(DbDataReader dr)
        {
            // Reads the ID column through ReadNullableInt, so the result can be null.
            return ReadNullableInt(dr, "ID");
        }
    }
}
