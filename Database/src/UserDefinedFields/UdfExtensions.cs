/*
 * Maps user-defined fields onto real columns of the MasterTools and Tools tables. Each field
 * becomes a column named "User" plus its ID padded to six digits. That one name is used for
 * DataTable columns, SQL column lists, SET clauses, parameter names and ALTER TABLE statements,
 * which keeps all of them lined up. Switch methods translate a field's data type into a CLR type,
 * an SqlDbType and a column type fragment. Adding and dropping a column check first whether it
 * exists, so both can be repeated. The drop-all methods find columns by name pattern on SQL Server
 * or SQLite rather than from the field list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Common;
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UserDefinedFields
{
    public static class UdfExtensions
    {
        private const string BASE_UDF_COLUMN_NAME = "User";
        private const int NUM_UDF_COLUMN_NAME_DIGITS = 6;

        /// <summary>
        /// For example, ID 42 gives "User000042". An ID above 999999 produces more than six digits,
        /// and such a name fails the length check in GetUserDefinedFieldColumnNamesForTable.
        /// </summary>
        public static string GetUserDefinedColumnName(this WcfUserDefinedField userDefinedField)
        {
            return $"{BASE_UDF_COLUMN_NAME}{userDefinedField.ID:D6}";//D6 = 6 digits.  We want to make sure there are always exactly 6 chars before comparing in GetUserDefinedFieldColumnNamesForTable
        }

        /// <summary>
        /// A null list adds nothing. Columns are appended in list order, which must match the order
        /// of the values placed in each row.
        /// </summary>
        public static void AddUserDefinedColumnsToDataTable(DataTable tableData, List<WcfUserDefinedField> userDefinedFields)
        {
            if (userDefinedFields != null)
            {
                foreach (var item in userDefinedFields)
                {
                    tableData.Columns.Add(item.GetUserDefinedColumnName(), item.DataType.GetSystemType());
                }
            }
        }

        public static string CreateUserDefinedFieldsForInsert(List<WcfUserDefinedField> userDefinedFields, bool isParameters)
        {
            var udfCount = userDefinedFields?.Count ?? 0;
            if (udfCount == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var userDefinedField in userDefinedFields)
            {
                sb.AppendLine(", " + (isParameters ? "@" : string.Empty) + userDefinedField.GetUserDefinedColumnName());
            }

            return sb.ToString();
        }

        public static string CreateUserDefinedFieldsForUpdate(List<WcfUserDefinedField> userDefinedFields)
        {
            var udfCount = userDefinedFields?.Count ?? 0;
            if (udfCount == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var userDefinedField in userDefinedFields)
            {
                sb.AppendLine(", " + userDefinedField.GetUserDefinedColumnName() + " = @" + userDefinedField.GetUserDefinedColumnName());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Values are matched to fields by position. A null array, an array shorter than the field
        /// list and null entries all become DBNull, and extra values are ignored. For example,
        /// three fields with the values [5] bind the first field to 5 and the other two to NULL.
        /// </summary>
        public static void AddUserDefinedFieldParametersToCommand(DbCommand command, List<WcfUserDefinedField> userDefinedFields, object[] userDefinedValues)
        {
            if (userDefinedFields == null)
            {
                return;
            }

            for (var i = 0; i < userDefinedFields.Count; i++)
            {
                var value = userDefinedValues != null && userDefinedValues.Length > i ? userDefinedValues[i] ?? DBNull.Value : DBNull.Value;
                command.Parameters.Add(DalFactory.GetDbParameter("@" + userDefinedFields[i].GetUserDefinedColumnName(), userDefinedFields[i].DataType.GetDbType(), value));
            }
        }

        /// <summary>
        /// Any data type without a case throws NotImplementedException. The same holds in GetDbType
        /// and GetColumnAddFragment, so a new data type needs a case in each of the three.
        /// </summary>
        public static Type GetSystemType(this UserDefinedFieldDataTypes userDefinedFieldDataType)
        {
            switch (userDefinedFieldDataType)
            {
                case UserDefinedFieldDataTypes.BooleanYesNo:
                    return typeof(bool);
                case UserDefinedFieldDataTypes.DateTime:
                    return typeof(DateTime);
                case UserDefinedFieldDataTypes.Decimal:
                    return typeof(decimal);
                case UserDefinedFieldDataTypes.Integer:
                    return typeof(int);
                case UserDefinedFieldDataTypes.String:
                    return typeof(string);
                default:
                    throw new NotImplementedException(userDefinedFieldDataType.ToString());
            }
        }

        public static SqlDbType GetDbType(this UserDefinedFieldDataTypes userDefinedFieldDataType)
        {
            switch (userDefinedFieldDataType)
            {
                case UserDefinedFieldDataTypes.BooleanYesNo:
                    return SqlDbType.Bit;
                case UserDefinedFieldDataTypes.DateTime:
                    return SqlDbType.DateTime;
                case UserDefinedFieldDataTypes.Decimal:
                    return SqlDbType.Decimal;
                case UserDefinedFieldDataTypes.Integer:
                    return SqlDbType.Int;
                case UserDefinedFieldDataTypes.String:
                    return SqlDbType.NVarChar;
                default:
                    throw new NotImplementedException(userDefinedFieldDataType.ToString());
            }
        }

        public static void DropColumn(this WcfUserDefinedField item, DbConnection dbConnection)
        {
            var columnName = item.GetUserDefinedColumnName();
            DropColumn(item.TargetTable, columnName, dbConnection);
        }

        /// <summary>
        /// Returns quietly when the column is absent, so dropping a column twice is harmless. The
        /// table name comes from the GetTableName switch.
        /// </summary>
        private static void DropColumn(UserDefinedFieldTargets targetTable, string columnName, DbConnection dbConnection)
        {
            var tableName = targetTable.GetTableName();

            if (!DbModificationHelper.DbColumnExists(tableName, columnName, dbConnection))
            {
                return;
            }

            var sql = "ALTER TABLE " + tableName + " DROP COLUMN " + columnName + ";";
            using (var command = DalFactory.GetDbCommand(sql, dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Drops every column that matches the user-defined name pattern, whether or not a field
        /// record still exists for it.
        /// </summary>
        public static void DropAllUserDefinedFieldsForTable(UserDefinedFieldTargets targetTable, DbConnection dbConnection)
        {
            var columnsToDrop = GetUserDefinedFieldColumnNamesForTable(targetTable, dbConnection);
            foreach (var item in columnsToDrop)
            {
                DropColumn(targetTable, item, dbConnection);
            }
        }

        public static void DropAllUserDefinedFields(DbConnection dbConnection)
        {
            // Goes through every enum value. A value without a GetTableName case throws and stops
            // the loop, leaving the columns already dropped from earlier tables gone.
            foreach (UserDefinedFieldTargets item in Enum.GetValues(typeof(UserDefinedFieldTargets)))
            {
                DropAllUserDefinedFieldsForTable(item, dbConnection);
            }
        }

        public static List<string> GetUserDefinedFieldColumnNamesForTable(UserDefinedFieldTargets targetTable, DbConnection dbConnection)
        {
            var udfColumnNames = new List<string>();

            var tableName = targetTable.GetTableName();

            // 4 + 6 = 10, so "User000042" qualifies and "UserName" does not. The filter checks
            // only the prefix and the length, not that the last six characters are digits.
            var correctLength = BASE_UDF_COLUMN_NAME.Length + NUM_UDF_COLUMN_NAME_DIGITS;

            switch (DalFactory.SQLEngine)
            {
                case DalFactory.SQLEngineType.SQLServer:
                    using (var command = DalFactory.GetDbCommand("select column_name from INFORMATION_SCHEMA.columns WHERE table_name = @tableName", dbConnection))
                    {
                        command.Parameters.Add(DalFactory.GetDbParameter("@tableName", SqlDbType.NVarChar, tableName));
                        using (var dr = command.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                var name = Convert.ToString(dr["column_name"]);
                                if (name.StartsWith(BASE_UDF_COLUMN_NAME) && name.Length == correctLength)
                                {
                                    udfColumnNames.Add(name);
                                }
                            }
                        }
                    }
                    break;
                case DalFactory.SQLEngineType.SQLite:
                    using (var command = DalFactory.GetDbCommand("PRAGMA table_info(" + tableName + ");", dbConnection))
                    {
                        using (var dr = command.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                var name = Convert.ToString(dr["name"]);
                                if (name.StartsWith(BASE_UDF_COLUMN_NAME) && name.Length == correctLength)
                                {
                                    udfColumnNames.Add(name);
                                }
                            }
                        }
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }

            return udfColumnNames;
        }

        /// <summary>
        /// Does nothing if the column already exists. For example, an Integer field with ID 7 on
        /// ToolList runs "ALTER TABLE Tools ADD User000007 int;".
        /// </summary>
        public static void AddColumn(this WcfUserDefinedField item, DbConnection dbConnection)
        {
            var tableName = item.TargetTable.GetTableName();
            var columnName = item.GetUserDefinedColumnName();
            if (DbModificationHelper.DbColumnExists(tableName, columnName, dbConnection))
            {
                return;
            }

            var sql = "ALTER TABLE " + tableName + " ADD " + columnName + " " + item.DataType.GetColumnAddFragment() + ";";

            using (var command = DalFactory.GetDbCommand(sql, dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        public static string GetColumnAddFragment(this UserDefinedFieldDataTypes item)
        {
            switch (item)
            {
                case UserDefinedFieldDataTypes.Integer:
                    return "int";
                case UserDefinedFieldDataTypes.Decimal:
                    // Allows up to 9 digits in total, with 2 after the decimal point.
                    return "decimal(9,2)";
                case UserDefinedFieldDataTypes.DateTime:
                    return "datetime";
                case UserDefinedFieldDataTypes.String:
                    return DalFactory.NVARCHAR_CI(255);
                case UserDefinedFieldDataTypes.BooleanYesNo:
                    return "bit";
                default:
                    throw new NotImplementedException(item.ToString());
            }
        }

        public static string GetTableName(this UserDefinedFieldTargets item)
        {
            switch (item)
            {
                case UserDefinedFieldTargets.MasterToolList:
                    return "MasterTools";
                case UserDefinedFieldTargets.ToolList:
                    return "Tools";
                default:
                    throw new NotImplementedException(item.ToString());
            }
        }

        /// <summary>
        /// Two nulls are equal, and exactly one null is unequal. Otherwise both values are cast to
        /// the type for dataType, so a value boxed as another type throws InvalidCastException; for
        /// example, a boxed int with Decimal throws. Strings are compared by ordinal, which is
        /// case-sensitive.
        /// </summary>
        public static bool EqualityCheck(this object a, object b, UserDefinedFieldDataTypes dataType)
        {
            if (a == null && b == null)
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            switch (dataType)
            {
                case UserDefinedFieldDataTypes.BooleanYesNo:
                    return ((bool?)a).Equals((bool?)b);
                case UserDefinedFieldDataTypes.Integer:
                    return ((int?)a).Equals((int?)b);
                case UserDefinedFieldDataTypes.DateTime:
                    return ((DateTime?)a).Equals((DateTime?)b);
                case UserDefinedFieldDataTypes.String:
                    return ((string)a).Equals((string)b);
                case UserDefinedFieldDataTypes.Decimal:
                    return ((decimal?)a).Equals((decimal?)b);
                default:
                    throw new NotImplementedException(dataType.ToString());
            }
        }
    }
}
