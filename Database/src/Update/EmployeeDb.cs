/*
 * Reads and writes employee rows and the badges attached to them, running every SQL command on one
 * shared DbConnection. The single Add builds its batch text from the identity mode and which
 * badges are present, and the bulk Add pushes two DataTables through DalFactory.BulkInsert. All
 * employee reads start from SelectClause and map rows through ExtractFromDataReader, except
 * GetListOfAllOptimized, which repeats that mapping inline. The constructor chosen fixes the
 * identity mode and decides whether MigrateEmployeeHomeLocations also writes event logs and
 * pending updates. That logging path needs its temporary table to live on the same connection from
 * creation to drop.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// Implements the full, single and bulk updater interfaces with one set of methods. The shown
    /// code never opens, closes or disposes mDbConnection, so the caller owns the connection's
    /// lifetime and any transaction around these commands.
    /// </summary>
    public class EmployeeDb : IDbUpdaterFull<WcfEmployee>, IDbUpdater<WcfEmployee>, IDbUpdaterBulk<WcfEmployee>
    {
        /// <summary>
        /// Every command in this class is created against this connection, so temp tables and
        /// session state are shared between commands.
        /// </summary>
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// When true, the database generates Employees.ID and Add reads it back. When false, the Id
        /// already on the employee is inserted explicitly.
        /// </summary>
        private readonly bool mUseIdentityPK;
        /// <summary>
        /// True only from the first constructor. In that case MigrateEmployeeHomeLocations takes
        /// the plain update path, with no event log or pending-update rows.
        /// </summary>
        private readonly bool mSuppressLogs;
        /// <summary>
        /// Written as the acting employee on event log rows. It stays -1 when logs are suppressed,
        /// and in that case it is never read.
        /// </summary>
        private readonly int mResponsibleEmployeeId;
        /// <summary>
        /// Left at its default by the first constructor. It is read only on the logging path of the
        /// migration, which that constructor turns off.
        /// </summary>
        private readonly System.DateTime mLogTime;

        /// <summary>
        /// Builds an updater with logging off, where the caller picks where IDs come from.
        /// </summary>
        public EmployeeDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
            mSuppressLogs = true;
            mResponsibleEmployeeId = -1;
        }

        /// <summary>
        /// Builds a logging updater from the log info's connection, acting employee and timestamp.
        /// This mode always lets the database generate IDs.
        /// </summary>
        public EmployeeDb(ChangeLogging.LogInfo logInformation)
        {
            mSuppressLogs = false;
            mDbConnection = logInformation.DbConnection;
            mUseIdentityPK = true;
            mResponsibleEmployeeId = logInformation.EmployeeId;
            mLogTime = logInformation.LogTime;
        }

        public void Add(WcfEmployee employee)
        {
            // The generated ID goes through the @table variable because OUTPUT INTO needs a table.
            // @empId lets the badge inserts reference it, and the last SELECT returns it to
            // ExecuteScalar. Before each badge insert, temporary rows holding the same badge value
            // whose EndTime has passed are deleted, so the new row does not sit beside a stale
            // one.
            using (DbCommand _Add = DalFactory.GetDbCommand(@"
            " + (mUseIdentityPK ? @"
            DECLARE @empId int
            DECLARE @table table (id int)
            " : string.Empty) + @"

            INSERT INTO Employees
            (
                " + (mUseIdentityPK ? string.Empty : @"ID, ") + @"
                Deactivated,
                LastName,
                FirstName,
                MiddleInitial,
                Title,
                DisplayName,
                CustomerId,
                UserName,
                HomeLocationID,
                ShiftID,
                ImageUpdated,
                Email,
                CellPhone,
                Carrier,
                Language
            )
            " + (mUseIdentityPK ? "OUTPUT INSERTED.ID into @table" : string.Empty) + @"
            VALUES
            (
                " + (mUseIdentityPK ? string.Empty : @"@id, ") + @"
                @deactivated,
                @lastName,
                @firstName,
                @middleInitial,
                @title,
                @displayName,
                @customerId,
                @userName,
                @homeLocationId,
                @shiftID,
                @imageUpdated,
                @email,
                @cellPhone,
                @carrier,
                @language
            );

            " + (mUseIdentityPK ? @"
                SELECT @empId = id from @table;
                " : string.Empty) + @"

            " + (employee.Badge != null ? @"
                    DELETE FROM Badges WHERE Badge=@badge AND Temporary<>0 AND EndTime < " + DalFactory.GETUTCDATE + @";

                    INSERT INTO Badges
                    (
                        Badge,
                        Temporary,
                        EmployeeId
                    )
                    VALUES
                    (
                        @badge,
                        0,
                        " + (mUseIdentityPK ? "@empId" : "@id") + @"
                    );
            " : string.Empty) + @"

            " + (employee.TemporaryBadge != null ? @"
                    DELETE FROM Badges WHERE Badge=@tempBadge AND Temporary<>0 AND EndTime < " + DalFactory.GETUTCDATE + @";

                    INSERT INTO Badges
                    (
                        Badge,
                        Temporary,
                        EmployeeId,
                        EndTime
                    )
                    VALUES
                    (
                        @tempBadge,
                        1,
                        " + (mUseIdentityPK ? "@empId" : "@id") + @",
                        @EndTime
                    );
            " : string.Empty) + @"

            " + (mUseIdentityPK ? @"
                SELECT id from @table;
                " : string.Empty) + @"

            ", mDbConnection))
            {
                // AddParams always supplies @badge, @tempBadge and @EndTime, even when the batch
                // text leaves out the badge statements. Unused parameters are simply not
                // referenced.
                AddParams(_Add, employee);
                
                // @id appears in the SQL only in non-identity mode, so it is added only here.
                if (!mUseIdentityPK)
                {
                    _Add.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, employee.Id));
                    _Add.ExecuteNonQuery();
                }
                else 
                {
                    // ExecuteScalar returns the first column of the first row, which is the id
                    // from the closing SELECT on @table. The cast expects an int.
                    employee.Id = (int) _Add.ExecuteScalar();
                }

                // The temporary badge was built before the ID was known, so its EmployeeId is
                // brought in line with the stored employee.
                if (employee.TemporaryBadge != null)
                {
                    employee.TemporaryBadge.EmployeeId = employee.Id;
                }
            }
        }

        /// <summary>
        /// Bulk-inserts employees, then their badges, without reading any IDs back. Each employee's
        /// Id must therefore already hold the value to store, whatever mUseIdentityPK says. Badge
        /// rows reference those same Ids.
        /// </summary>
        public void Add(List<WcfEmployee> employees)
        {
            using (DataTable table = new DataTable())
            {
                // Rows.Add below passes values by position, so this column order must match the
                // order of the arguments given for each employee.
                table.Columns.Add("ID", typeof(int));
                table.Columns.Add("Deactivated", typeof(bool));
                table.Columns.Add("LastName", typeof(string));
                table.Columns.Add("FirstName", typeof(string));
                table.Columns.Add("MiddleInitial", typeof(string));
                table.Columns.Add("Title", typeof(string));
                table.Columns.Add("DisplayName", typeof(string));
                table.Columns.Add("CustomerID", typeof(string));
                table.Columns.Add("UserName", typeof(string));
                table.Columns.Add("HomeLocationID", typeof(int));
                table.Columns.Add("ShiftID", typeof(int));
                table.Columns.Add("ImageUpdated", typeof(System.DateTime));
                table.Columns.Add("Email", typeof(string));
                table.Columns.Add("CellPhone", typeof(string));
                table.Columns.Add("Carrier", typeof(int));
                table.Columns.Add("Language", typeof(int));

                for (int i = 0; i < employees.Count; i++)
                {
                    table.Rows.Add(
                        employees[i].Id,
                        employees[i].Deactivated,
                        employees[i].LastName,
                        employees[i].FirstName,
                        employees[i].MiddleInitial,
                        employees[i].Title,
                        employees[i].DisplayName,
                        employees[i].CustomerId,
                        employees[i].UserName,
                        employees[i].HomeLocationId,
                        employees[i].ShiftId,
                        employees[i].ImageUpdated,
                        employees[i].Email,
                        employees[i].CellPhone,
                        employees[i].Carrier,
                        employees[i].Language
                    );
                }

                DalFactory.BulkInsert(mDbConnection, "Employees", table);
            }

            // Each employee adds zero, one or two badge rows. Example: three employees, one with
            // both badges, one with only a primary badge and one with none, give three rows.
            using (DataTable table2 = new DataTable())
            {
                table2.Columns.Add("EmployeeId", typeof(int));
                table2.Columns.Add("Temporary", typeof(bool));
                table2.Columns.Add("Badge", typeof(string));
                table2.Columns.Add("EndTime", typeof(System.DateTime));

                for (int i = 0; i < employees.Count; i++)
                {
                    //Add primary badge
                    if (employees[i].Badge != null)
                    {
                        // A primary badge has no expiry, so EndTime is stored as null.
                        table2.Rows.Add(employees[i].Id, false, employees[i].Badge, null);
                    }

                    //Add Temporary badge
                    if (employees[i].TemporaryBadge != null)
                    {
                        // The temporary badge keeps its own EndTime and is flagged Temporary =
                        // true.
                        table2.Rows.Add(employees[i].Id, true, employees[i].TemporaryBadge.Badge, employees[i].TemporaryBadge.EndTime);
                    }
                }

                // Badges are written only after the Employees bulk insert has finished, so the
                // referenced employee IDs are already in place.
                DalFactory.BulkInsert(mDbConnection, "Badges", table2);
            }
        }

        private void AddParams(DbCommand command, WcfEmployee employee)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@deactivated", SqlDbType.Bit, employee.Deactivated));
            command.Parameters.Add(DalFactory.GetDbParameter("@lastName", SqlDbType.NVarChar, employee.LastName ?? string.Empty));
            command.Parameters.Add(DalFactory.GetDbParameter("@firstName", SqlDbType.NVarChar, employee.FirstName ?? string.Empty));
            command.Parameters.Add(DalFactory.GetDbParameter("@middleInitial", SqlDbType.NVarChar, employee.MiddleInitial ?? string.Empty));
            command.Parameters.Add(DalFactory.GetDbParameter("@title", SqlDbType.NVarChar, employee.Title ?? string.Empty));
            command.Parameters.Add(DalFactory.GetDbParameter("@displayName", SqlDbType.NVarChar, employee.DisplayName));
            command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, employee.CustomerId ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@userName", SqlDbType.NVarChar, employee.UserName ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@homeLocationId", SqlDbType.Int, employee.HomeLocationId));
            command.Parameters.Add(DalFactory.GetDbParameter("@shiftID", SqlDbType.Int, employee.ShiftId ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@email", SqlDbType.NVarChar, employee.Email ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@cellPhone", SqlDbType.NVarChar, employee.CellPhone ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@carrier", SqlDbType.Int, employee.Carrier ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@imageUpdated", SqlDbType.DateTime, employee.ImageUpdated ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@badge", SqlDbType.NVarChar, employee.Badge ?? (object)System.DBNull.Value));
            command.Parameters.Add(DalFactory.GetDbParameter("@tempBadge", SqlDbType.NVarChar, employee.TemporaryBadge == null ? (object)System.DBNull.Value : employee.TemporaryBadge.Badge));
            command.Parameters.Add(DalFactory.GetDbParameter("@EndTime", SqlDbType.DateTime, employee.TemporaryBadge == null ? (object)System.DBNull.Value : employee.TemporaryBadge.EndTime));
            command.Parameters.Add(DalFactory.GetDbParameter("@language", SqlDbType.Int, employee.Language ?? (object)System.DBNull.Value));
        }

        public void Update(WcfEmployee employee)
        {
            using (DbCommand _update = DalFactory.GetDbCommand(@"
                UPDATE Employees
                SET
                    Deactivated = @deactivated,
                    LastName = @lastName,
                    FirstName = @firstName,
                    MiddleInitial = @middleInitial,
                    Title = @title,
                    DisplayName = @displayName,
                    CustomerId = @customerId,
                    UserName = @userName,
                    HomeLocationID = @homeLocationId,
                    ShiftID = @shiftID,
                    ImageUpdated = @imageUpdated,
                    Email = @email,
                    CellPhone = @cellPhone,
                    Carrier = @carrier,
                    Language = @language
                    
                WHERE Employees.ID = @targetId;

                DELETE FROM Badges WHERE EmployeeID = @targetId;
                DELETE FROM Badges WHERE Badge=@badge AND Temporary=1 AND EndTime < " + DalFactory.GETUTCDATE + @";
                INSERT INTO Badges (Badge, Temporary, EmployeeId , EndTime)
                    SELECT @badge, 0, @targetId, NULL WHERE @badge IS NOT NULL;

                DELETE FROM Badges WHERE Badge=@tempBadge AND Temporary=1 AND EndTime < " + DalFactory.GETUTCDATE + @";
                INSERT INTO Badges (Badge, Temporary, EmployeeId, EndTime)
                    SELECT @tempBadge, 1, @targetId, @EndTime WHERE @tempBadge IS NOT NULL;
            ", mDbConnection))
            {
                AddParams(_update, employee);
                // The WHERE clause and badge rows key on @targetId, which AddParams does not
                // supply.
                _update.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, employee.Id));
                _update.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes rows holding the given badge values that belong to another employee or sit in
        /// the other role, so this employee can take them. Example with employeeId 5 and
        /// primaryBadge "P": it removes "P" held by employee 7 and any temporary "P" row, even
        /// employee 5's own, but keeps employee 5's primary "P". A null badge compares equal to no
        /// row under standard SQL null rules, so nothing is deleted for it.
        /// </summary>
        public void ClearBadgesNotAssignedToUser(int employeeId, string primaryBadge, string temporaryBadge)
        {
            using (DbCommand deleteCmd = DalFactory.GetDbCommand(@"
            DELETE FROM Badges Where Badge = @primaryBadge AND (EmployeeId <> @employeeId OR Temporary = 1);
            DELETE FROM Badges Where Badge = @temporaryBadge AND (EmployeeId <> @employeeId OR Temporary = 0);", mDbConnection))
            {
                deleteCmd.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                deleteCmd.Parameters.Add(DalFactory.GetDbParameter("@primaryBadge", SqlDbType.NVarChar, primaryBadge ?? (object)System.DBNull.Value));
                deleteCmd.Parameters.Add(DalFactory.GetDbParameter("@temporaryBadge", SqlDbType.NVarChar, temporaryBadge ?? (object)System.DBNull.Value));

                deleteCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keeps UserName and CustomerId unique by setting them to NULL on every other employee
        /// holding the same value. The rows themselves stay. The given employee is never changed,
        /// and a null value matches no row.
        /// </summary>
        public void ClearUniqueFieldsNotAssignedToUser(int employeeId, string customerId, string userName)
        {
            using (DbCommand deleteCmd = DalFactory.GetDbCommand(@"UPDATE Employees SET UserName = NULL WHERE UserName = @userName AND ID <> @employeeId;
                  UPDATE Employees SET CustomerId = NULL WHERE CustomerId = @customerId AND ID <> @employeeId;", mDbConnection))
            {
                deleteCmd.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                deleteCmd.Parameters.Add(DalFactory.GetDbParameter("@userName", SqlDbType.NVarChar, userName ?? (object)System.DBNull.Value));
                deleteCmd.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId ?? (object)System.DBNull.Value));

                deleteCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the employee deactivated and deletes all of their badge rows. No other column
        /// changes.
        /// </summary>
        public void Deactivate(WcfEmployee employee)
        {
            using (DbCommand _deactivate = DalFactory.GetDbCommand(@"
            UPDATE Employees
            SET
                Deactivated = 1
                    
            WHERE Employees.ID = @targetId;

            DELETE FROM Badges WHERE EmployeeId=@targetId;
            ", mDbConnection))
            {
                _deactivate.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, employee.Id));
                _deactivate.ExecuteNonQuery();

                // Clears the badges in memory after the command runs, so the object matches what
                // is now stored.
                employee.Badge = null;
                employee.TemporaryBadge = null;
            }
        }

        /// <summary>
        /// Returns the employee with this ID, or null when no row exists. Only the first row the
        /// reader yields is mapped.
        /// </summary>
        public WcfEmployee GetById(int id)
        {
            using (DbCommand _getById = DalFactory.GetDbCommand(SelectClause + " WHERE e.ID = @targetId", mDbConnection))
            {
                _getById.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, id));
                using (DbDataReader dr = _getById.ExecuteReader())
                {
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

        /// <summary>
        /// Returns the employees holding issued tools whose tool home location falls under a
        /// location where permEmployeeId has the CanCheckOutTools permission. The permission can
        /// come from a direct profile or a group profile. The closure table expands each granted
        /// ancestor to all its descendants. Example: a granting profile at location 1 whose closure
        /// lists 1, 2 and 3, and a tool homed at 3 issued to employee 9, returns employee 9 once.
        /// The DISTINCT prevents a repeat per tool.
        /// </summary>
        public List<WcfEmployee> GetDistinctEmployeesWithIssuedTools(int permEmployeeId)
        {
            // The permission is interpolated as a column name of Profiles, while the employee id
            // stays a bound parameter.
            using (DbCommand _GetDistinctEmployeesWithIssuedTools = DalFactory.GetDbCommand($@"{SelectClause} INNER JOIN (
SELECT DISTINCT it.EmployeeId FROM IssuedTools it
INNER JOIN Tools t ON t.ID = it.ToolID
INNER JOIN 
(
    SELECT tree.Descendant FROM
    LocationsClosure tree
    INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
    INNER JOIN Profiles p ON elp.ProfileId = p.ID
    WHERE p.{Permissions.CanCheckOutTools} = 1 AND elp.EmployeeId = @employeeId

    UNION

    SELECT tree.Descendant FROM
    LocationsClosure tree
    INNER JOIN Groups_Locations_Profiles glp ON glp.LocationId = tree.Ancestor
    INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
    INNER JOIN Profiles p ON glp.ProfileId = p.ID
    WHERE p.{Permissions.CanCheckOutTools} = 1 AND eg.EmployeeId = @employeeId
) perms
ON perms.Descendant = t.HomeLocationID
) emps
 ON emps.EmployeeID = e.ID", mDbConnection))
            {
                _GetDistinctEmployeesWithIssuedTools.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, permEmployeeId));

                using (DbDataReader dr = _GetDistinctEmployeesWithIssuedTools.ExecuteReader())
                {
                    // One WcfEmployee per reader row, and an empty list when nothing matches.
                    List<WcfEmployee> response = new List<WcfEmployee>();
                    while (dr.Read())
                    {
                        response.Add(ExtractFromDataReader(dr));
                    }

                    return response;
                }
            }
        }

        /// <summary>
        /// Finds the employee holding the badge as a primary badge, or as a temporary badge whose
        /// EndTime is still in the future. Null or empty input returns null without a query. Only
        /// the first matching row is returned.
        /// </summary>
        public WcfEmployee GetByBadge(string badge)
        {
            if (string.IsNullOrEmpty(badge))
            {
                return null;
            }

            using (DbCommand _GetByBadge = DalFactory.GetDbCommand(SelectClause + " WHERE b.badge = @targetBadge OR (tb.badge = @targetBadge AND tb.EndTime > " + DalFactory.GETUTCDATE + ")", mDbConnection))
            {
                _GetByBadge.Parameters.Add(DalFactory.GetDbParameter("@targetBadge", SqlDbType.NVarChar, badge));

                using (DbDataReader dr = _GetByBadge.ExecuteReader())
                {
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

        /// <summary>
        /// Returns the ID of the first employee whose UserName matches, or -1 when the input is
        /// null or whitespace or nothing matches. Callers must treat -1 as "none".
        /// </summary>
        public int GetIdForUserName(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return -1;
            }

            using (DbCommand _GetIdForUser = DalFactory.GetDbCommand("SELECT ID FROM Employees WHERE UserName = @userName", mDbConnection))
            {
                _GetIdForUser.Parameters.Add(DalFactory.GetDbParameter("@userName", SqlDbType.NVarChar, userName));

                using (DbDataReader dr = _GetIdForUser.ExecuteReader())
                {
                    return (dr.Read() ? System.Convert.ToInt32(dr["ID"]) : -1);
                }
            }
        }

        /// <summary>
        /// Same lookup and the same -1 sentinel as GetIdForUserName, keyed on CustomerID instead.
        /// </summary>
        public int GetIdForCustomerId(string customerId)
        {
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return -1;
            }

            using (DbCommand _GetIdForUser = DalFactory.GetDbCommand("SELECT ID FROM Employees WHERE CustomerID = @customerId", mDbConnection))
            {
                _GetIdForUser.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                using (DbDataReader dr = _GetIdForUser.ExecuteReader())
                {
                    return (dr.Read() ? System.Convert.ToInt32(dr["ID"]) : -1);
                }
            }
        }

        /// <summary>
        /// Returns every employee with no filter, deactivated ones included.
        /// </summary>
        public List<WcfEmployee> GetListOfAll()
        {
            using (DbCommand _getListOfAll = DalFactory.GetDbCommand(SelectClause, mDbConnection))
            {
                using (DbDataReader dr = _getListOfAll.ExecuteReader())
                {
                    List<WcfEmployee> employeeList = new List<WcfEmployee>();
                    while (dr.Read())
                    {
                        employeeList.Add(ExtractFromDataReader(dr));
                    }
                    return employeeList;
                }
            }
        }

        /// <summary>
        /// Maps one SelectClause row to a WcfEmployee, so any query using it must expose the
        /// aliases badge, tempBadge and tempEndTime. Convert.ToString turns DBNull into an empty
        /// string. A null tempBadge therefore yields no temporary badge, and null name or title
        /// columns become "". Optional columns are checked with IsDBNull and become null. Language
        /// is converted through int to the Languages enum.
        /// </summary>
        private static WcfEmployee ExtractFromDataReader(DbDataReader dr)
        {
            int employeeId = System.Convert.ToInt32(dr["ID"]);
            
            string tempBadgeString = System.Convert.ToString(dr["tempBadge"]);
            WcfTemporaryBadge tempBadge = null;
            // A temporary badge object is built only for a non-blank badge value, so its EndTime
            // is read only when a temporary badge exists.
            if (!string.IsNullOrWhiteSpace(tempBadgeString))
            {
                tempBadge = new WcfTemporaryBadge
                {
                    Badge = tempBadgeString,
                    EmployeeId = employeeId,
                    EndTime = System.Convert.ToDateTime(dr["tempEndTime"])
                };
            }

            return new WcfEmployee
            {
                Id = employeeId,
                Deactivated = System.Convert.ToBoolean(dr["Deactivated"]),
                LastName = System.Convert.ToString(dr["LastName"]),
                FirstName = System.Convert.ToString(dr["FirstName"]),
                MiddleInitial = System.Convert.ToString(dr["MiddleInitial"]),
                Title = System.Convert.ToString(dr["Title"]),
                DisplayName = System.Convert.ToString(dr["DisplayName"]),
                CustomerId = System.Convert.IsDBNull(dr["CustomerID"]) ? null : System.Convert.ToString(dr["CustomerID"]),
                UserName = System.Convert.IsDBNull(dr["UserName"]) ? null : System.Convert.ToString(dr["UserName"]),
                HomeLocationId = System.Convert.ToInt32(dr["HomeLocationID"]),
                ShiftId = System.Convert.IsDBNull(dr["ShiftID"]) ? (int?)null : System.Convert.ToInt32(dr["ShiftID"]),
                ImageUpdated = System.Convert.IsDBNull(dr["ImageUpdated"]) ? (System.DateTime?)null : System.Convert.ToDateTime(dr["ImageUpdated"]),
                Email = System.Convert.IsDBNull(dr["Email"]) ? null : System.Convert.ToString(dr["Email"]),
                CellPhone = System.Convert.IsDBNull(dr["CellPhone"]) ? null : System.Convert.ToString(dr["CellPhone"]),
                Carrier = System.Convert.IsDBNull(dr["Carrier"]) ? (int?)null : System.Convert.ToInt32(dr["Carrier"]),
                Badge = System.Convert.IsDBNull(dr["badge"]) ? null : System.Convert.ToString(dr["badge"]),
                TemporaryBadge = tempBadge,
                Language = System.Convert.IsDBNull(dr["Language"]) ? (Languages?)null : (Languages?)System.Convert.ToInt32(dr["Language"]),
            };
        }

        /// <summary>
        /// Returns the same list as GetListOfAll, but resolves every column ordinal once before the
        /// loop instead of looking columns up by name on each row. The mapping repeats
        /// ExtractFromDataReader field for field, so a change to one must be made to both.
        /// </summary>
        public List<WcfEmployee> GetListOfAllOptimized()
        {
            using (DbCommand _getListOfAll = DalFactory.GetDbCommand(SelectClause, mDbConnection))
            {
                using (DbDataReader dr = _getListOfAll.ExecuteReader())
                {
                    List<WcfEmployee> employeeList = new List<WcfEmployee>();

                    // Ordinals come from the reader's schema, which is available after
                    // ExecuteReader and before the first Read.
                    int idIndex = dr.GetOrdinal("ID");
                    int tempBadgeIndex = dr.GetOrdinal("tempBadge");
                    int deactivatedIndex = dr.GetOrdinal("Deactivated");
                    int lastNameIndex = dr.GetOrdinal("LastName");
                    int firstNameIndex = dr.GetOrdinal("FirstName");
                    int middleInitialIndex = dr.GetOrdinal("MiddleInitial");
                    int titleIndex = dr.GetOrdinal("Title");
                    int displayNameIndex = dr.GetOrdinal("DisplayName");
                    int customerIdIndex = dr.GetOrdinal("CustomerID");
                    int userNameIndex = dr.GetOrdinal("UserName");
                    int homeLocIdIndex = dr.GetOrdinal("HomeLocationID");
                    int shiftIdIndex = dr.GetOrdinal("ShiftID");
                    int imageUpdatedIndex = dr.GetOrdinal("ImageUpdated");
                    int emailIndex = dr.GetOrdinal("Email");
                    int cellIndex = dr.GetOrdinal("CellPhone");
                    int carrierIndex = dr.GetOrdinal("Carrier");
                    int badgeIndex = dr.GetOrdinal("badge");
                    int tempEndTimeIndex = dr.GetOrdinal("tempEndTime");
                    int LanguageIndex = dr.GetOrdinal("Language");

                    while (dr.Read())
                    {
                        int employeeId = System.Convert.ToInt32(dr[idIndex]);
            
                        string tempBadgeString = System.Convert.ToString(dr[tempBadgeIndex]);
                        WcfTemporaryBadge tempBadge = null;
                        if (!string.IsNullOrWhiteSpace(tempBadgeString))
                        {
                            tempBadge = new WcfTemporaryBadge
                            {
                                Badge = tempBadgeString,
                                EmployeeId = employeeId,
                                EndTime = System.Convert.ToDateTime(dr[tempEndTimeIndex])
                            };
                        }

                        employeeList.Add(new WcfEmployee
                        {
                            Id = employeeId,
                            Deactivated = System.Convert.ToBoolean(dr[deactivatedIndex]),
                            LastName = System.Convert.ToString(dr[lastNameIndex]),
                            FirstName = System.Convert.ToString(dr[firstNameIndex]),
                            MiddleInitial = System.Convert.ToString(dr[middleInitialIndex]),
                            Title = System.Convert.ToString(dr[titleIndex]),
                            DisplayName = System.Convert.ToString(dr[displayNameIndex]),
                            CustomerId = System.Convert.IsDBNull(dr[customerIdIndex]) ? null : System.Convert.ToString(dr[customerIdIndex]),
                            UserName = System.Convert.IsDBNull(dr[userNameIndex]) ? null : System.Convert.ToString(dr[userNameIndex]),
                            HomeLocationId = System.Convert.ToInt32(dr[homeLocIdIndex]),
                            ShiftId = System.Convert.IsDBNull(dr[shiftIdIndex]) ? (int?)null : System.Convert.ToInt32(dr[shiftIdIndex]),
                            ImageUpdated = System.Convert.IsDBNull(dr[imageUpdatedIndex]) ? (System.DateTime?)null : System.Convert.ToDateTime(dr[imageUpdatedIndex]),
                            Email = System.Convert.IsDBNull(dr[emailIndex]) ? null : System.Convert.ToString(dr[emailIndex]),
                            CellPhone = System.Convert.IsDBNull(dr[cellIndex]) ? null : System.Convert.ToString(dr[cellIndex]),
                            Carrier = System.Convert.IsDBNull(dr[carrierIndex]) ? (int?)null : System.Convert.ToInt32(dr[carrierIndex]),
                            Badge = System.Convert.IsDBNull(dr[badgeIndex]) ? null : System.Convert.ToString(dr[badgeIndex]),
                            TemporaryBadge = tempBadge,
                            Language = System.Convert.IsDBNull(dr[LanguageIndex]) ? (Languages?)null : (Languages?)System.Convert.ToInt32(dr[LanguageIndex]),
                        });
                    }

                    return employeeList;
                }
            }
        }

        /// <summary>
        /// Returns every employee with at least one IssuedTools row. The distinct subquery keeps an
        /// employee from repeating once per issued tool.
        /// </summary>
        public List<WcfEmployee> GetEmployeesWithIssuedTools()
        {
            using (DbCommand _getListOfAll = DalFactory.GetDbCommand(SelectClause + " INNER JOIN (Select distinct employeeId AS eit FROM ISSUEDTOOLS) AS its ON its.eit = e.Id", mDbConnection))
            {
                using (DbDataReader dr = _getListOfAll.ExecuteReader())
                {
                    List<WcfEmployee> employeeList = new List<WcfEmployee>();
                    while (dr.Read())
                    {
                        employeeList.Add(ExtractFromDataReader(dr));
                    }
                    return employeeList;
                }
            }
        }

        /// <summary>
        /// Returns employees whose home location the closure table lists as a descendant of
        /// locationId.
        /// </summary>
        public List<WcfEmployee> GetEmployeesForLocation(int locationId)
        {
            using (DbCommand _getEmployeesForLocation = DalFactory.GetDbCommand(SelectClause + @" INNER JOIN LocationsClosure as lc ON lc.Descendant = e.HomeLocationId
                    WHERE lc.Ancestor = @locationId",
                mDbConnection))
            {
                _getEmployeesForLocation.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));

                using (DbDataReader dr = _getEmployeesForLocation.ExecuteReader())
                {
                    List<WcfEmployee> employeeList = new List<WcfEmployee>();
                    while (dr.Read())
                    {
                        employeeList.Add(ExtractFromDataReader(dr));
                    }
                    return employeeList;
                }
            }
        }

        /// <summary>
        /// Returns the employee only when their home location lies under locationId according to
        /// the closure table, and null otherwise.
        /// </summary>
        public WcfEmployee GetEmployeeForLocation(int employeeId, int locationId)
        {
            using (DbCommand _getEmployeeForLocation = DalFactory.GetDbCommand(SelectClause + @" INNER JOIN LocationsClosure as lc ON lc.Descendant = e.HomeLocationId
                    WHERE lc.Ancestor = @locationId AND e.Id = @employeeId",
                mDbConnection))
            {
                _getEmployeeForLocation.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                _getEmployeeForLocation.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));

                using (DbDataReader dr = _getEmployeeForLocation.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return ExtractFromDataReader(dr);
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the ID and display name of active employees who hold any profile, directly or
        /// through a group, at the target location or at any ancestor of it. Matching
        /// tree.Descendant to the target makes profiles assigned higher in the tree count. The
        /// values are read by position: column 0 is Id and column 1 is DisplayName.
        /// </summary>
        public List<NameId> GetEmployeesNameIdWithProfileForLocation(int locationId)
        {
            using (DbCommand _getEmployees = DalFactory.GetDbCommand(
@"
SELECT 
   emp.Id
  ,emp.DisplayName
FROM Employees emp
WHERE EXISTS
(
  SELECT EmployeeId FROM
  (
    SELECT elp.EmployeeId AS EmployeeId
    FROM LocationsClosure tree
    INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
    WHERE tree.Descendant = @targetLocationId

    UNION

    SELECT eg.EmployeeId
    FROM LocationsClosure tree
    INNER JOIN Groups_Locations_Profiles glp ON tree.Ancestor = glp.LocationId
    INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
    WHERE tree.Descendant = @targetLocationId
  ) profs WHERE profs.EmployeeId = emp.Id
)
AND emp.Deactivated = 0
"
            , mDbConnection))
            {
                _getEmployees.Parameters.Add(DalFactory.GetDbParameter("@targetLocationId", SqlDbType.Int, locationId));

                using (DbDataReader dr = _getEmployees.ExecuteReader())
                {
                    List<NameId> employeesList = new List<NameId>();
                    while (dr.Read())
                    {
                        employeesList.Add(new NameId(System.Convert.ToInt32(dr[0]), System.Convert.ToString(dr[1])));
                    }
                    return employeesList;
                }
            }
        }

        /// <summary>
        /// Moves all employees from one home location to another with a single UPDATE. It writes no
        /// logs and touches no PendingUpdates. The empty list gives both migration paths the same
        /// return type.
        /// </summary>
        private List<WcfEventLog> MigrateEmployeeHomeLocationsNoLoggingOrPendingUpdates(int fromLocId, int toLocId)
        {
            using (DbCommand _migrateEmployees = DalFactory.GetDbCommand(
@"
UPDATE Employees SET HomeLocationId = @toLocationId
WHERE HomeLocationId = @fromLocationId
"
            , mDbConnection))
            {
                _migrateEmployees.Parameters.Add(DalFactory.GetDbParameter("@fromLocationId", SqlDbType.Int, fromLocId));
                _migrateEmployees.Parameters.Add(DalFactory.GetDbParameter("@toLocationId", SqlDbType.Int, toLocId));

                _migrateEmployees.ExecuteNonQuery();
            }

            return new List<WcfEventLog>();
        }

        /// <summary>
        /// In logging mode, runs five commands in a fixed order: create the temp table, update and
        /// capture the moved IDs, insert and read back the event logs, refresh pending updates,
        /// then drop the table. Each step after the first depends on #TempIds, so the order cannot
        /// change. Example: three employees moved from 10 to 20 give six log rows, three "added" at
        /// 20 and three "removed" at 10.
        /// </summary>
        public List<WcfEventLog> MigrateEmployeeHomeLocations(int fromLocId, int toLocId)
        {
            if (mSuppressLogs)
            {
                return MigrateEmployeeHomeLocationsNoLoggingOrPendingUpdates(fromLocId, toLocId);
            }

            // Matches the two rows of the VALUES list in the log insert. It is used only to size
            // the result list.
            const int numLogsPerEntry = 2;
            int numItemsUpdated;
            using (DbCommand create = DalFactory.GetDbCommand(DalFactory.CREATE_TEMP_TABLE + @"TempIds (Id int)", mDbConnection))
            {
                create.ExecuteNonQuery();
            }

            using (DbCommand _migrateEmployees = DalFactory.GetDbCommand(
@"
UPDATE Employees SET HomeLocationId = @toLocationId
OUTPUT INSERTED.ID INTO #TempIds
WHERE HomeLocationId = @fromLocationId
"
            , mDbConnection))
            {
                _migrateEmployees.Parameters.Add(DalFactory.GetDbParameter("@fromLocationId", SqlDbType.Int, fromLocId));
                _migrateEmployees.Parameters.Add(DalFactory.GetDbParameter("@toLocationId", SqlDbType.Int, toLocId));
                // ExecuteNonQuery's affected-row count gives the number of moved employees.
                numItemsUpdated = _migrateEmployees.ExecuteNonQuery();
            }

            List<WcfEventLog> eventLogsToSend;
            // The cross join produces one row per moved employee and per action. The same location
            // id fills all three location columns, and OUTPUT INSERTED.* returns the stored rows
            // so they can be read back.
            using (DbCommand _addLogs = DalFactory.GetDbCommand(
@"
INSERT INTO EventLog (
   EventTime
  ,ActionId
  ,EmployeeId
  ,AffectedEmployeeId
  ,ParentAffEmpID
  ,LocationDestID
  ,ParentDestID
  ,DataType)
OUTPUT
    INSERTED.*
SELECT
   @time
  ,y.actionId
  ,@employeeId
  ,temp.Id
  ,y.locId
  ,y.locId
  ,y.locId
  ,@dataType
FROM #TempIds temp
CROSS JOIN ( VALUES (@addActionId, @toLocationId), (@delActionId, @fromLocationId)) y (actionId, locId)"
                , mDbConnection))
            {
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@time", SqlDbType.DateTime, mLogTime));
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, mResponsibleEmployeeId));
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@addActionId", SqlDbType.Int, (int)LogActions.EmployeeHomeLocationAdded));
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@delActionId", SqlDbType.Int, (int)LogActions.EmployeeHomeLocationRemoved));
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@toLocationId", SqlDbType.Int, toLocId));
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@fromLocationId", SqlDbType.Int, fromLocId));
                _addLogs.Parameters.Add(DalFactory.GetDbParameter("@dataType", SqlDbType.Int, (int)EventLogDataTypes.Employees));

                // Each returned row is mapped by EventLogDb.ReadEventLogFromSqlDataReader.
                using (DbDataReader dr = _addLogs.ExecuteReader())
                {
                    eventLogsToSend = new List<WcfEventLog>(numItemsUpdated * numLogsPerEntry);
                    while (dr.Read())
                    {
                        eventLogsToSend.Add(EventLogDb.ReadEventLogFromSqlDataReader(dr));
                    }
                }
            }

            // First bumps TimeUpdated on existing employee pending updates for the moved IDs. Then
            // it inserts one row per moved employee per device inventory location at an active
            // location. The LEFT JOIN with pu.UpdateType IS NULL skips pairs that already have a
            // row. Example: two employees, three active device locations and one existing pair
            // give five inserted rows.
            using (DbCommand _updatePendingUpdates = DalFactory.GetDbCommand(
@"
UPDATE pu
SET TimeUpdated = @pendingUpdateTime
FROM PendingUpdates pu
INNER JOIN #TempIds AS employees ON pu.UpdateId = employees.Id
WHERE UpdateType = @pendingUpdateType;

INSERT INTO PendingUpdates(UpdateType, UpdateId, SecondaryId, ToolId, LocationId, TimeUpdated)
SELECT @pendingUpdateType, employees.Id, 0, 0, Devices.InventoryLocationID, @pendingUpdateTime
FROM Devices
INNER JOIN Locations ON Devices.InventoryLocationID = Locations.ID
CROSS JOIN #TempIds AS employees
LEFT JOIN PendingUpdates pu ON pu.UpdateType = @pendingUpdateType AND pu.UpdateId = employees.Id AND pu.LocationId = Devices.InventoryLocationID
WHERE Locations.Deactivated = 0 AND pu.UpdateType IS NULL;
            "
                , mDbConnection))
            {
                _updatePendingUpdates.Parameters.Add(DalFactory.GetDbParameter("@pendingUpdateType", SqlDbType.Int, (int)PendingUpdateTypes.Employees));
                _updatePendingUpdates.Parameters.Add(DalFactory.GetDbParameter("@pendingUpdateTime", SqlDbType.DateTime, mLogTime));

                _updatePendingUpdates.ExecuteNonQuery();
            }

            // Drops the temp table so a later call on the same connection can create it again.
            using (DbCommand delete = DalFactory.GetDbCommand("DROP TABLE " + DalFactory.TEMP_TABLE_PREFIX + "TempIds", mDbConnection))
            {
                delete.ExecuteNonQuery();
            }

            return eventLogsToSend;
        }

        /// <summary>
        /// Returns active employees with a UserName whose profile, assigned directly at the root
        /// location, grants CanEditProfiles. Group-assigned profiles and profiles at other
        /// locations are not considered.
        /// </summary>
        public List<int> GetActiveEmployeeIdsWhoCanEditProfiles()
        {
            using (DbCommand _getConfigAdmins = DalFactory.GetDbCommand(
                $@"
SELECT e.ID AS ID
FROM Employees as e
INNER JOIN Employees_Locations_Profiles AS elp ON e.ID = elp.EmployeeId AND elp.LocationId = {EventLog.ROOT_LOCATION_ID}
INNER JOIN Profiles AS p ON p.ID = elp.ProfileId AND p.{Permissions.CanEditProfiles} = 1
WHERE Deactivated = 0 AND UserName IS NOT NULL"
                , mDbConnection))
            {
                using (DbDataReader dr = _getConfigAdmins.ExecuteReader())
                {
                    List<int> responseList = new List<int>();
                    while (dr.Read())
                    {
                        responseList.Add(System.Convert.ToInt32(dr["ID"]));
                    }

                    return responseList;
                }
            }
        }

        /// <summary>
        /// Base employee query shared by every reader in the class. The LEFT JOINs keep employees
        /// without badges, with null badge columns. An employee with more than one badge row of the
        /// same kind appears once per row. Callers append either a JOIN or a WHERE, which the
        /// trailing space allows.
        /// </summary>
        private const string SelectClause =
@"SELECT e.*, b.badge AS badge, tb.badge AS tempBadge, tb.EndTime AS tempEndTime
              FROM Employees AS e
              LEFT JOIN Badges AS b ON b.EmployeeId = e.Id AND b.Temporary=0 
              LEFT JOIN Badges AS tb ON tb.EmployeeId = e.Id AND tb.Temporary=1 ";
    }
}
