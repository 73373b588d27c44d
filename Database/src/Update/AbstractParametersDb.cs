/*
 * Reads and writes rows of a Parameters table keyed by Name. Each row holds a name plus nullable
 * text, date-time, integer, floating and boolean values. Subclasses supply the connection, and
 * every method builds its own command on it through DalFactory. Reads are converted by
 * ExtractFromDataReader, and both writes bind values through AddParameters, so INSERT and UPDATE
 * use the same six named parameters. There is no upsert: Add and Update each report success only
 * when exactly one row changed, so a caller that doesn't know whether a name exists can check with
 * GetByName first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public abstract class AbstractParametersDb
    {
        protected readonly DbConnection mDbConnection;

        protected AbstractParametersDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        protected WcfParameter GetByName(string parameterName)
        {
            // The columns of SELECT * are read by name in ExtractFromDataReader, so column order
            // doesn't matter, but all six columns must exist.
            using (var command = DalFactory.GetDbCommand("SELECT * FROM Parameters WHERE Name = @name", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.VarChar, parameterName));
                using (var dr = command.ExecuteReader())
                {
                    // Only the first matching row is read, and any further rows with the same Name
                    // are ignored. When no row matches, the result is null rather than an
                    // exception.
                    if (dr.Read())
                    {
                        return ExtractFromDataReader(dr);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        protected bool Add(WcfParameter parameter)
        {
            using (var command = DalFactory.GetDbCommand(
                @"INSERT INTO Parameters
            (
                Name,
                ValueText,
                ValueDateTime,
                ValueLong,
                ValueDouble,
                ValueBoolean
                )
            VALUES
            (
                @name,
                @valueText,
                @valueDateTime,
                @valueLong,
                @valueDouble,
                @valueBoolean
            )", mDbConnection))
            {
                AddParameters(command, parameter);
                // Returns true only when exactly one row was inserted.
                return command.ExecuteNonQuery() == 1;
            }
        }

        protected bool Update(WcfParameter parameter)
        {
            using (var command = DalFactory.GetDbCommand(
                @"UPDATE Parameters
            SET
                ValueText = @valueText,
                ValueDateTime = @valueDateTime,
                ValueLong = @valueLong,
                ValueDouble = @valueDouble,
                ValueBoolean = @valueBoolean
            WHERE Name = @name
            ", mDbConnection))
            {
                AddParameters(command, parameter);
                // Returns false both when no row has this Name (0 rows affected) and when several
                // rows share it (more than 1), so a missing name is not created here.
                return command.ExecuteNonQuery() == 1;
            }
        }

        protected List<WcfParameter> GetListOfAll()
        {
            using (var command = DalFactory.GetDbCommand("SELECT * FROM Parameters", mDbConnection))
            {
                using (var dr = command.ExecuteReader())
                {
                    // An empty table gives an empty list, never null.
                    var retVal = new List<WcfParameter>();
                    while (dr.Read())
                    {
                        retVal.Add(ExtractFromDataReader(dr));
                    }

                    return retVal;
                }
            }
        }

        private static void AddParameters(DbCommand command, WcfParameter parameter)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.VarChar, parameter.Name));

            command.Parameters.Add(DalFactory.GetDbParameter("@valueText", SqlDbType.NVarChar, (object)parameter.ValueText ?? DBNull.Value));

            command.Parameters.Add(DalFactory.GetDbParameter("@valueDateTime", SqlDbType.DateTime, parameter.ValueDateTime.HasValue ? (object)parameter.ValueDateTime.Value : DBNull.Value));

            command.Parameters.Add(DalFactory.GetDbParameter("@valueLong", SqlDbType.Int, parameter.ValueLong.HasValue ? (object)parameter.ValueLong.Value : DBNull.Value));

            command.Parameters.Add(DalFactory.GetDbParameter("@valueDouble", SqlDbType.Float, parameter.ValueDouble.HasValue ? (object)parameter.ValueDouble.Value : DBNull.Value));

            command.Parameters.Add(DalFactory.GetDbParameter("@valueBoolean", SqlDbType.Bit, parameter.ValueBoolean.HasValue ? (object)parameter.ValueBoolean.Value : DBNull.Value));
        }

        /// <summary>
        /// This is the reverse of AddParameters: a NULL column becomes a null property. If any
        /// conversion fails, the row is logged through DataExtractionHelper.LogInfo and the
        /// original exception is rethrown with its stack trace intact.
        /// </summary>
        private static WcfParameter ExtractFromDataReader(DbDataReader dr)
        {
            try
            {
                var name = Convert.ToString(dr["Name"]);
                var valueText = !Convert.IsDBNull(dr["ValueText"]) ? Convert.ToString(dr["ValueText"]) : null;
                var valueDateTime = !Convert.IsDBNull(dr["ValueDateTime"]) ? new DateTime?(Convert.ToDateTime(dr["ValueDateTime"])) : null;
                // The value is read with Convert.ToInt32 to match the Int binding in
                // AddParameters. A stored value outside the int range makes Convert throw, which
                // goes through the catch below.
                var valueLong = !Convert.IsDBNull(dr["ValueLong"]) ? new Int32?(Convert.ToInt32(dr["ValueLong"])) : null;
                var valueDouble = !Convert.IsDBNull(dr["ValueDouble"]) ? new Double?(Convert.ToDouble(dr["ValueDouble"])) : null;
                var valueBoolean = !Convert.IsDBNull(dr["ValueBoolean"]) ? new Boolean?(Convert.ToBoolean(dr["ValueBoolean"])) : null;
                return new WcfParameter(name, valueText, valueDateTime, valueLong, valueDouble, valueBoolean);
            }
            catch
            {
                Log.Write(Log.Type.ERROR, DataExtractionHelper.LogInfo(dr));

                throw;
            }
        }
    }
}
