/*
 * Extends a getter with user-defined fields for one target: field definitions are loaded on first
 * use, appended to the standard columns so they appear in the select list, and read back from each
 * row as an array in definition order. Definitions come from the cache provider when one was
 * given, otherwise from a WcfUserDefinedFieldGetter on this getter's connection.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Xml.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public abstract class AbstractGetterWithUdf<T_GET> : AbstractGetter<T_GET> where T_GET : class
    {

        #region Meta info
        private readonly UserDefinedFieldTargets mTargetTable;

        protected abstract List<string> StandardColumnNames { get; }

        #endregion


        #region Construction

        private List<WcfUserDefinedField> mUserDefinedFields;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        protected AbstractGetterWithUdf(DbConnection dbConnection, UserDefinedFieldTargets targetTable, IUserDefinedFieldCacheProvider udfCache, string inheritedAlias, string leftJoinToParent)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
            mTargetTable = targetTable;
            mUdfCache = udfCache;
        }

        /// <summary>
        /// Loaded on first access and then kept for the life of this getter, so the definitions and
        /// the column list stay in step.
        /// </summary>
        protected List<WcfUserDefinedField> UserDefinedFields
        {
            get
            {
                if (mUserDefinedFields == null)
                {
                    if (mUdfCache != null)
                        mUserDefinedFields = mUdfCache.GetUserDefinedFieldCache(mTargetTable);
                    else
                        mUserDefinedFields = new WcfUserDefinedFieldGetter(mDbConnection, null, null).FilterByTargetTable(mTargetTable);
                }

                return mUserDefinedFields;
            }
        }
        private List<string> mColumnNames;
        protected override List<string> ColumnNames
        {
            get
            {
                if (mColumnNames == null)
                {
                    // Appends to the list StandardColumnNames returns and keeps that same list, so
                    // UDF columns follow the standard ones; this reads UserDefinedFields and so
                    // may query the database.
                    StandardColumnNames.AddRange(UserDefinedFields.Select(udf => Database.UserDefinedFields.UdfExtensions.GetUserDefinedColumnName(udf)));
                    mColumnNames = StandardColumnNames;
                }

                return mColumnNames;
            }
        }
        #endregion
        
        protected object[] ReadUserDefinedFields(DbDataReader dr, List<WcfUserDefinedField> userDefinedFields)
        {
            // A null definition list gives an empty array rather than null.
            if (userDefinedFields == null)
                return new object[0];

            object[] retval = new object[userDefinedFields.Count];
            int i = 0;
            foreach (var udf in userDefinedFields)
            {
                var columnName = Database.UserDefinedFields.UdfExtensions.GetUserDefinedColumnName(udf);


                object udfValue =  null;
                // Each value lands at the same index as its definition; a data type not listed
                // here leaves null, and a null BOOL reads as false.
                switch (udf.DataType)
                {
                    case UserDefinedFieldDataTypes.INTEGER:
                        udfValue = ReadNullableInt(dr, columnName);
                        break;
                    case UserDefinedFieldDataTypes.STRING:
                        udfValue = ReadString(dr, columnName);
                        break;
                    case UserDefinedFieldDataTypes.BOOL:
                        udfValue = ReadNullableBooleanAsBoolean(dr, columnName);
                        break;
                    case UserDefinedFieldDataTypes.DECIMAL:
                        udfValue = ReadNullableDecimal(dr, columnName);
                        break;
                    case UserDefinedFieldDataTypes.DATE:
                        udfValue = ReadNullableDateTime(dr, columnName);
                        break;

                }
                retval[i++] = udfValue;

            }
            return retval;
        }

        
    }
}
