/*
 * Base for classes that work with the user-defined fields of one target table, holding the
 * connection, the target and an optional cache provider. UserDefinedFields loads the field list on
 * its first read and keeps it for the life of the instance. It takes the list from the cache
 * provider when one was given, and otherwise queries through WcfUserDefinedFieldGetter filtered by
 * the target table.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public abstract class AbstractUdfDb
    {
        protected readonly DbConnection mDbConnection;
        protected readonly UserDefinedFieldTargets mTargetTable;
        protected readonly IUserDefinedFieldCacheProvider mUdfCache;

        private List<WcfUserDefinedField> mUserDefinedFields;

        protected AbstractUdfDb(DbConnection dbConnection, UserDefinedFieldTargets targetTable, IUserDefinedFieldCacheProvider udfCache)
        {
            mDbConnection = dbConnection;
            mTargetTable = targetTable;
            mUdfCache = udfCache;
        }

        protected List<WcfUserDefinedField> UserDefinedFields
        {
            get
            {
                // Because the list is stored after the first read, fields added or removed later
                // are not seen by this instance. If the source returns null, the lookup runs again
                // on the next read.
                if (mUserDefinedFields == null)
                {
                    // We are thinking we will use the global provider at runtime, and pass null in other contexts like testing.
                    if (mUdfCache != null)
                    {
                        mUserDefinedFields = mUdfCache.GetUserDefinedFieldCache(mTargetTable);
                    }
                    else
                    {
                        mUserDefinedFields = new WcfUserDefinedFieldGetter(mDbConnection, null, null).FilterByTargetTable(mTargetTable);
                    }
                }

                return mUserDefinedFields;
            }
        }
    }
}
