/*
 * Stores and reads login records in the EmployeeAccess table, one row per employee with password
 * hash, salt, failed-login count and login and password-change times. Add and Update share one
 * parameter builder that maps missing dates to database NULLs, and ExtractFromDataReader maps them
 * back to null. The login helpers work with separate small statements: one finds the record for a
 * user name and stored hash, one resets the counter and sets the login time, one adds 1 to the
 * counter.
 */
using System;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class EmployeeAccessDb
    {
        private readonly DbConnection mDbConnection;

        public const int EMPLOYEE_PASSWORD_MINIMUM_LENGTH = 6;

        public EmployeeAccessDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        #region Add/Update
        public void Add(WcfEmployeeAccess access)
        {
            using (var command = DalFactory.GetDbCommand(
                @"INSERT INTO EmployeeAccess
            (
                EmployeeID,
                PwHash,
                PwSalt,
                NumFailedLogins,
                LastLogin,
                LastPwChange,
                ForcePwChange
            )
            VALUES
            (
                @employeeId,
                @pwHash,
                @pwSalt,
                @numFailedLogins,
                @lastLogin,
                @lastPwChange,
                @forcePwChange
            )", mDbConnection))
            {
                AddParameters(command, access);

                command.ExecuteNonQuery();
            }
        }

        public void Update(WcfEmployeeAccess access)
        {
            using (var command = DalFactory.GetDbCommand(
                @"UPDATE EmployeeAccess
            SET
                PwHash = @pwHash,
                PwSalt = @pwSalt,
                NumFailedLogins = @numFailedLogins,
                LastLogin = @lastLogin,
                LastPwChange = @lastPwChange,
                ForcePwChange = @forcePwChange
            WHERE EmployeeAccess.EmployeeID = @employeeID", mDbConnection))
            {
                AddParameters(command, access);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The cast to object is needed so the ?? operator can pick between a DateTime and
        /// DBNull.Value; a null LastLogin or LastPwChange is stored as NULL.
        /// </summary>
        private static void AddParameters(DbCommand command, WcfEmployeeAccess access)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, access.EmployeeId));
            command.Parameters.Add(DalFactory.GetDbParameter("@pwHash", SqlDbType.VarChar, access.PwHash));
            command.Parameters.Add(DalFactory.GetDbParameter("@pwSalt", SqlDbType.VarChar, access.PwSalt));
            command.Parameters.Add(DalFactory.GetDbParameter("@numFailedLogins", SqlDbType.Int, access.NumFailedLogins));
            command.Parameters.Add(DalFactory.GetDbParameter("@lastLogin", SqlDbType.DateTime, access.LastLogin ?? (object)DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@lastPwChange", SqlDbType.DateTime, access.LastPwChange ?? (object)DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@forcePwChange", SqlDbType.Bit, access.ForcePwChange));
        }

        #endregion

        /// <summary>
        /// Removes the access row for one employee; an id with no row affects nothing and raises no
        /// error here.
        /// </summary>
        public void Delete(int employeeId)
        {
            using (var command = DalFactory.GetDbCommand("DELETE FROM EmployeeAccess WHERE EmployeeId = @targetId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, employeeId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when the employee has no access row.
        /// </summary>
        public WcfEmployeeAccess GetById(int employeeId)
        {
            using (var command = DalFactory.GetDbCommand("SELECT * FROM EmployeeAccess WHERE EmployeeID = @employeeId", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));

                using (var dataReader = command.ExecuteReader())
                {
                    return dataReader.Read()
                        ? ExtractFromDataReader(dataReader)
                        : null;
                }
            }
        }

        public WcfEmployeeAccess GetForAuthenticatedUser(string userName, string password)
        {
            // A user name that is null, empty or only white space, or a null or empty password,
            // returns null without running a query; a white-space password still reaches the
            // query.
            if (string.IsNullOrWhiteSpace(userName)
                || String.IsNullOrEmpty(password))
            {
                return null;
            }

            // The password argument is compared as it is with the stored PwHash column, so the
            // caller must pass it in the same form as stored; the joined UserName column is not
            // used by the extractor.
            const string query = @"  SELECT ea.*, e.UserName
                    FROM EmployeeAccess AS ea 
                    INNER JOIN Employees AS e ON e.ID = ea.EmployeeID  
                    WHERE UserName = @userName AND PwHash = @password";

            using (var command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@userName", SqlDbType.NVarChar, userName));
                command.Parameters.Add(DalFactory.GetDbParameter("@password", SqlDbType.NVarChar, password));

                using (var dataReader = command.ExecuteReader())
                {
                    // When several rows match, only the first is returned.
                    return dataReader.Read()
                        ? ExtractFromDataReader(dataReader)
                        : null;
                }
            }
        }

        public void UpdateForSuccessfulLogin(int employeeId)
        {
            // A successful login sets the failed-login count back to 0 and stamps LastLogin with
            // the current UTC time.
            const string query = @"  UPDATE EmployeeAccess
                    SET NumFailedLogins = 0, LastLogin = @logInTime
                    WHERE employeeId = @employeeId";

            using (var command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@logInTime", SqlDbType.DateTime, DateTime.UtcNow));
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));

                command.ExecuteNonQuery();
            }
        }

        public void UpdateForFailedLogin(int employeeId)
        {
            // The increment happens inside the statement, so no earlier read is needed. Example: a
            // count of 2 becomes 3.
            const string query = @"  UPDATE EmployeeAccess
                    SET NumFailedLogins = NumFailedLogins + 1
                    WHERE employeeId = @employeeId";

            using (var command = DalFactory.GetDbCommand(query, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// PwHash, PwSalt, LastLogin and LastPwChange may be NULL and turn into null, while
        /// EmployeeID, NumFailedLogins and ForcePwChange must hold values.
        /// </summary>
        private static WcfEmployeeAccess ExtractFromDataReader(DbDataReader dr)
        {
            return new WcfEmployeeAccess
            {
                EmployeeId = Convert.ToInt32(dr["EmployeeID"]),
                PwHash = Convert.IsDBNull(dr["PwHash"]) ? null : Convert.ToString(dr["PwHash"]),
                PwSalt = Convert.IsDBNull(dr["PwSalt"]) ? null : Convert.ToString(dr["PwSalt"]),
                NumFailedLogins = Convert.ToInt32(dr["NumFailedLogins"]),
                LastLogin = Convert.IsDBNull(dr["LastLogin"]) ? (DateTime?)null : Convert.ToDateTime(dr["LastLogin"]),
                LastPwChange = Convert.IsDBNull(dr["LastPwChange"]) ? (DateTime?)null : Convert.ToDateTime(dr["LastPwChange"]),
                ForcePwChange = Convert.ToBoolean(dr["ForcePwChange"])
            };
        }
    }
}
