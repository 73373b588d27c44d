/*
 * Keeps an in-memory list of the user-defined fields whose target table is MasterTool, loaded from
 * the database and sorted by ID. The constructor loads it at once unless told to delay. The
 * parameterless refresh opens its own connection and passes it to the overload that does the work,
 * with both holding one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Database.Getters;

namespace Database.UserDefinedFields
{
    public class UdfCacheManager : IUserDefinedFieldCacheProvider, IDisposable
    {
        private readonly DbConnectionStringBuilder mDbConnectionStringBuilder;
        /// <summary>
        /// Null until the first refresh, so with delayInitialRefresh set, GetUserDefinedFieldCache
        /// returns null until RefreshCache runs.
        /// </summary>
        private List<WcfUserDefinedField> mMasterToolUdfCache;
        private readonly object mRefreshLockObject = new object();

        public UdfCacheManager(DbConnectionStringBuilder dbConnectionStringBuilder, bool delayInitialRefresh = false)
        {
            mDbConnectionStringBuilder = dbConnectionStringBuilder;
            if (!delayInitialRefresh)
            {
                RefreshCache();
            }
        }

        public virtual void Dispose()
        {
            //Nothing needs disposing for this class, but virtual so subclasses can override if needed
        }

        public List<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets targetTable)
        {
            switch (targetTable)
            {
                case UserDefinedFieldTargets.MasterTool:
                    // Returns the shared list itself. A refresh assigns a new list rather than
                    // changing this one, so callers keep the snapshot they were given. Every other
                    // target gets null.
                    return mMasterToolUdfCache;
            }
            return null;
        }

        public List<WcfUserDefinedField> GetAllUserDefinedFields(DbConnection dbConnection)
        {
            // Reads every field from the database on each call, bypassing the cache and leaving it
            // unchanged.
            return new WcfUserDefinedFieldGetter(dbConnection).GetAll();
        }

        public virtual void RefreshCache()
        {
            lock (mRefreshLockObject)
            {
                using (var dbConnection = DalFactory.GetDbConnection(mDbConnectionStringBuilder))
                {
                    dbConnection.Open();
                    // The overload takes the same lock again, which is allowed because C# locks
                    // are reentrant on one thread.
                    RefreshCache(dbConnection);
                }
            }
        }

        public virtual void RefreshCache(DbConnection dbConnection)
        {
            lock (mRefreshLockObject)
            {
                var allUds = new WcfUserDefinedFieldGetter(dbConnection).GetAll();
                mMasterToolUdfCache = allUds.Where(udf => udf.TargetTable == UserDefinedFieldTargets.MasterTool).OrderBy(u => u.ID).ToList();
            }
        }
    }
}
