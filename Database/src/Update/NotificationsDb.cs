/*
 * Stores and reads per-location notification settings in the Notifications table, where each row
 * sends email or text to one employee or one group for a single status, for all statuses, or for
 * alert-generating statuses. A WcfNotificationUpdate describes every setting for one source
 * location and destination pair: Add expands it into one row per setting, and
 * ReadUpdateListFromDataReader folds sorted rows back into one update per pair. Update replaces a
 * pair's settings by deleting its rows and then inserting the expanded ones. GetRecipientsForEvent
 * resolves which employees, directly or through group membership, should be contacted for a status
 * at a location.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class NotificationsDb : IDbUpdater<WcfNotification>, IDbUpdaterBulk<WcfNotification>
    {
        /// <summary>
        /// Every command and bulk insert in this class runs on this one connection; nothing here
        /// opens or closes it.
        /// </summary>
        private readonly DbConnection mDbConnection;
        private bool mUseIdentityPK;

        /// <summary>
        /// The grouping in ReadUpdateListFromDataReader only merges adjacent rows, so every query
        /// whose result it reads must sort by these three columns so that all rows of one source
        /// and destination pair arrive together.
        /// </summary>
        const string ORDER_BY_CLAUSE = "ORDER BY SourceLocationID, DestEmployeeID, DestGroupID";

        /// <summary>
        /// Constructor for the Notifications DB, requires a DB connection and a flag indicating whether or not the DB is using the identity fields.
        /// </summary>
        /// <param name="dbConnection">Connection pased to the DB collection.</param>
        /// <param name="useIdentityPK">Flag indicating that we are, or are not using the DB default generation for Primary Keys.
        /// </param>
        public NotificationsDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// Bulk path: the DataTable column names are the Notifications column names, and rows go to
        /// DalFactory.BulkInsert in list order; an empty list still builds and passes a table with
        /// no rows.
        /// </summary>
        public void Add(List<WcfNotification> notifications)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("SourceLocationID", typeof(int));
                dt.Columns.Add("DestEmployeeID", typeof(int));
                dt.Columns.Add("DestGroupID", typeof(int));
                dt.Columns.Add("StatusID", typeof(int));
                dt.Columns.Add("AllStatuses", typeof(bool));
                dt.Columns.Add("Alerts", typeof(bool));
                dt.Columns.Add("SendEmail", typeof(bool));
                dt.Columns.Add("SendText", typeof(bool));

                foreach (var notification in notifications)
                {
                    dt.Rows.Add(notification.SourceLocationId, notification.DestEmployeeId, notification.DestGroupId, notification.StatusId, notification.AllStatuses, 
                        notification.Alerts, notification.SendEmail, notification.SendText);
                }

                DalFactory.BulkInsert(mDbConnection, "Notifications", dt);
            }
        }

        /// <summary>
        /// Inserts a single row with parameters, so no value is ever spliced into the SQL text; the
        /// row's key is left to the database.
        /// </summary>
        public void Add(WcfNotification notification)
        {
            using (DbCommand command = DalFactory.GetDbCommand("INSERT INTO Notifications\r\n" +
            "            (\r\n" +
            "                SourceLocationID,\r\n" +
            "                DestEmployeeID,\r\n" +
            "                DestGroupID,\r\n" +
            "                StatusID,\r\n" +
            "                AllStatuses,\r\n" +
            "                Alerts,\r\n" +
            "                SendEmail,\r\n" +
            "                SendText\r\n" +
            "            )\r\n" +
            "\r\n" +
            "            VALUES\r\n" +
            "            (\r\n" +
            "                @sourceLocationId,\r\n" +
            "                @destEmployeeId,\r\n" +
            "                @destGroupId,\r\n" +
            "                @statusId,\r\n" +
            "                @allStatuses,\r\n" +
            "                @alerts,\r\n" +
            "                @sendEmail,\r\n" +
            "                @sendText\r\n" +
            "            )", this.mDbConnection))
            {

                command.Parameters.Add(DalFactory.GetDbParameter("@sourceLocationId", SqlDbType.Int, notification.SourceLocationId));
                // The nullable destination and status ids become DBNull when unset, giving NULL
                // columns; an employee row has a NULL group and a group row a NULL employee.
                command.Parameters.Add(DalFactory.GetDbParameter("@destEmployeeId", SqlDbType.Int, (notification.DestEmployeeId.HasValue ? (object)notification.DestEmployeeId.Value : DBNull.Value)));
                command.Parameters.Add(DalFactory.GetDbParameter("@destGroupId", SqlDbType.Int, (notification.DestGroupId.HasValue ? (object)notification.DestGroupId.Value : DBNull.Value)));
                command.Parameters.Add(DalFactory.GetDbParameter("@statusId", SqlDbType.Int, (notification.StatusId.HasValue ? (object)notification.StatusId.Value : DBNull.Value)));
                command.Parameters.Add(DalFactory.GetDbParameter("@allStatuses", SqlDbType.Bit, notification.AllStatuses));
                command.Parameters.Add(DalFactory.GetDbParameter("@alerts", SqlDbType.Bit, notification.Alerts));
                command.Parameters.Add(DalFactory.GetDbParameter("@sendEmail", SqlDbType.Bit, notification.SendEmail));
                command.Parameters.Add(DalFactory.GetDbParameter("@sendText", SqlDbType.Bit, notification.SendText));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Expands one update into separate rows, email first and then text. Example:
        /// EmailAllStatuses true, TextAlerts true and TextEvents holding two statuses gives four
        /// rows: one email all-statuses row, one text alerts row and two text rows with those
        /// StatusIDs. An all-statuses flag makes that channel's alert and event settings be
        /// ignored.
        /// </summary>
        public void Add(WcfNotificationUpdate mUpdate)
        {
            //create dummy struct and insert into table
            WcfNotification notification;

            //Email
            if (mUpdate.EmailAllStatuses)
            {
                // An all-statuses row already covers every status, so this branch writes only it
                // and skips the email alert and event rows.
                notification = new WcfNotification()
                {
                    SourceLocationId = mUpdate.SourceLocationId,
                    DestEmployeeId = mUpdate.DestEmployeeId,
                    DestGroupId = mUpdate.DestGroupId,
                    StatusId = null,
                    AllStatuses = true,
                    Alerts = false,
                    SendEmail = true,
                    SendText = false
                };

                Add(notification);
            }
            else
            {
                if (mUpdate.EmailAlerts)
                {
                    notification = new WcfNotification()
                    {
                        SourceLocationId = mUpdate.SourceLocationId,
                        DestEmployeeId = mUpdate.DestEmployeeId,
                        DestGroupId = mUpdate.DestGroupId,
                        StatusId = null,
                        AllStatuses = false,
                        Alerts = true,
                        SendEmail = true,
                        SendText = false
                    };

                    Add(notification);
                }

                //specific events
                foreach (ToolStatuses rule in mUpdate.EmailEvents)
                {
                    // One row per listed status, with StatusID holding the enum's integer value;
                    // an empty EmailEvents adds nothing.
                    notification = new WcfNotification()
                    {
                        SourceLocationId = mUpdate.SourceLocationId,
                        DestEmployeeId = mUpdate.DestEmployeeId,
                        DestGroupId = mUpdate.DestGroupId,
                        StatusId = (int)rule,
                        AllStatuses = false,
                        Alerts = false,
                        SendEmail = true,
                        SendText = false
                    };

                    Add(notification);
                }
            }

            //Text
            if (mUpdate.TextAllStatuses)
            {
                // Text settings follow the same rules as email, on their own rows with SendText
                // set and SendEmail clear.
                notification = new WcfNotification()
                {
                    SourceLocationId = mUpdate.SourceLocationId,
                    DestEmployeeId = mUpdate.DestEmployeeId,
                    DestGroupId = mUpdate.DestGroupId,
                    StatusId = null,
                    AllStatuses = true,
                    Alerts = false,
                    SendEmail = false,
                    SendText = true
                };

                Add(notification);
            }
            else
            {
                if (mUpdate.TextAlerts)
                {
                    notification = new WcfNotification()
                    {
                        SourceLocationId = mUpdate.SourceLocationId,
                        DestEmployeeId = mUpdate.DestEmployeeId,
                        DestGroupId = mUpdate.DestGroupId,
                        StatusId = null,
                        AllStatuses = false,
                        Alerts = true,
                        SendEmail = false,
                        SendText = true
                    };

                    Add(notification);
                }

                //specific events
                foreach (ToolStatuses rule in mUpdate.TextEvents)
                {
                    notification = new WcfNotification()
                    {
                        SourceLocationId = mUpdate.SourceLocationId,
                        DestEmployeeId = mUpdate.DestEmployeeId,
                        DestGroupId = mUpdate.DestGroupId,
                        StatusId = (int)rule,
                        AllStatuses = false,
                        Alerts = false,
                        SendEmail = false,
                        SendText = true
                    };

                    Add(notification);
                }
            }
        }

        /// <summary>
        /// Replaces all settings for one source and destination pair. The delete must come first,
        /// otherwise the new rows would sit beside the old ones and ReadUpdateListFromDataReader
        /// would merge both into the settings it returns. An update with no flags and empty event
        /// lists leaves the pair with no rows at all.
        /// </summary>
        public void Update(WcfNotificationUpdate notification)
        {
            //first verify one destination is set
            if (!notification.DestEmployeeId.HasValue && !notification.DestGroupId.HasValue)
            {
                // Without either id the delete would match no rows and the insert would write rows
                // with no destination, so the call stops here before touching the table.
                throw new ArgumentException("Notification must have a valid destination");
            }


            //then delete notifications for the given source and destination
            DeleteForSourceAndDestination(notification);

            //now add new notifications to replace what was there.
            Add(notification);
        }

        /// <summary>
        /// With returnDeletedItems true the removed rows come back grouped per pair and flagged
        /// Delete; otherwise the rows are removed and an empty list is returned.
        /// </summary>
        public List<WcfNotificationUpdate> DeleteForGroup(int groupId, bool returnDeletedItems)
        {
            // The clause is a fixed string and the id is bound as @targetID by the private delete
            // helpers, which append this text to their DELETE statement.
            var whereClause = "WHERE DestGroupID = @targetID";

            //if we need the deleted items to return an updated structure
            if (returnDeletedItems)
            {
                return DeleteWithTargetIdWhereClauseAndReturnDeleted(whereClause, groupId);
            }
            //otherwise just delete the rows from the database
            else 
            {
                DeleteWithTargetIdWhereClause(whereClause, groupId);

                //return an empty list
                return new List<WcfNotificationUpdate>(0);
            }
        }

        public List<WcfNotificationUpdate> DeleteForEmployee(int employeeId, bool returnDeletedItems)
        {
            var whereClause = "WHERE DestEmployeeId = @targetID";

            //if we need the deleted items to return an updated structure
            if (returnDeletedItems)
            {
                return DeleteWithTargetIdWhereClauseAndReturnDeleted(whereClause, employeeId);
            }
            //otherwise just delete the rows from the database
            else
            {
                DeleteWithTargetIdWhereClause(whereClause, employeeId);

                //return an empty list
                return new List<WcfNotificationUpdate>(0);
            }
        }

        public List<WcfNotificationUpdate> DeleteForLocation(int locationId, bool returnDeletedItems)
        {
            var whereClause = "WHERE SourceLocationId = @targetID";

            //if we need the deleted items to return an updated structure
            if (returnDeletedItems)
            {
                return DeleteWithTargetIdWhereClauseAndReturnDeleted(whereClause, locationId);
            }
            //otherwise just delete the rows from the database
            else
            {
                DeleteWithTargetIdWhereClause(whereClause, locationId);

                //return an empty list
                return new List<WcfNotificationUpdate>(0);
            }
        }

        
        /// <summary>
        /// Removes every row for the source location whose employee or group equals the given one.
        /// An unset id is bound as NULL, and a comparison with NULL is never true in SQL, so a
        /// group-only argument deletes only that group's rows and leaves employee rows at the same
        /// location alone.
        /// </summary>
        public void DeleteForSourceAndDestination(WcfNotificationUpdate source)
        {
            using (DbCommand command = DalFactory.GetDbCommand("DELETE\r\n" +
                "                FROM Notifications\r\n" +
                "                WHERE SourceLocationID = @sourceLocationId AND ((DestEmployeeID IS NOT NULL AND DestEmployeeID = @destEmployeeId) OR (DestGroupID IS NOT NULL AND DestGroupID = @destGroupId)) \r\n" +
                "                ", this.mDbConnection))
            {
                //Source Location ID should always have a value
                command.Parameters.Add(DalFactory.GetDbParameter("@sourceLocationId", SqlDbType.Int, source.SourceLocationId));
                command.Parameters.Add(DalFactory.GetDbParameter("@destEmployeeId", SqlDbType.Int, (source.DestEmployeeId.HasValue ? (object)source.DestEmployeeId.Value : DBNull.Value)));
                command.Parameters.Add(DalFactory.GetDbParameter("@destGroupId", SqlDbType.Int, (source.DestGroupId.HasValue ? (object)source.DestGroupId.Value : DBNull.Value)));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns one WcfNotification per stored row, sorted by source, employee and group,
        /// without merging rows into updates.
        /// </summary>
        public List<WcfNotification> GetListOfAll()
        {
            using (DbCommand command = DalFactory.GetDbCommand(string.Format(
                "SELECT * FROM Notifications {0}", ORDER_BY_CLAUSE), this.mDbConnection))
            {
                using (DbDataReader dr = command.ExecuteReader())
                {
                    return ReadListFromDataReader(dr);
                }
            }
        }

        /// <summary>
        /// Resolves who to contact when a tool reaches a status at a location. The CTE keeps rules
        /// whose source location is listed as an Ancestor of locationId in LocationsClosure and
        /// that match the exact status, all statuses, or alerts when the StatusTypes row for the
        /// status has GenerateAlert set. Group rules are expanded to each member through
        /// Employees_Groups, employee rules join their employee directly, and either way an
        /// employee is kept only when the chosen channel has an address. UNION drops rows that are
        /// identical in every selected column.
        /// </summary>
        public List<NotificationOut> GetRecipientsForEvent(ToolStatuses status, int locationId)
        {
            using (DbCommand command = DalFactory.GetDbCommand("WITH Notifications_CTE (SourceLocationID, DestEmployeeID, DestGroupID, SendEmail, SendText)\r\n" +
                "            AS\r\n" +
                "            (\r\n" +
                "            SELECT\r\n" +
                "                SourceLocationID,\r\n" +
                "\t            DestEmployeeID,\r\n" +
                "\t            DestGroupID,\r\n" +
                "\t            SendEmail,\r\n" +
                "\t            SendText\r\n" +
                "            FROM Notifications n\r\n" +
                "            INNER JOIN LocationsClosure lc ON n.SourceLocationID = lc.Ancestor\r\n" +
                "            LEFT JOIN StatusTypes st ON @status = st.ID\r\n" +
                "            WHERE (n.StatusID = @status OR n.AllStatuses = 1 OR (n.Alerts = 1 AND st.GenerateAlert = 1)) AND\r\n" +
                "\t              lc.Descendant = @locationId\r\n" +
                "            )\r\n" +
                "\r\n" +
                "            SELECT\r\n" +
                "            notif.SourceLocationID AS Source,\r\n" +
                "            notif.DestEmployeeID AS DestEmp,\r\n" +
                "            notif.DestGroupID AS DestGroup,\r\n" +
                "            emp.Email AS Email,\r\n" +
                "            emp.Carrier AS Carrier,\r\n" +
                "            emp.CellPhone AS CellPhone,\r\n" +
                "            notif.SendEmail AS SendEmail,\r\n" +
                "            notif.SendText AS SendText\r\n" +
                "            FROM\r\n" +
                "            Notifications_CTE notif\r\n" +
                "            INNER JOIN Groups ON groups.ID = notif.DestGroupID\r\n" +
                "            INNER JOIN Employees_Groups eg ON eg.GroupId = groups.ID\r\n" +
                "            INNER JOIN Employees emp ON emp.ID = eg.EmployeeId\r\n" +
                "            WHERE (notif.SendEmail = 1 AND emp.Email IS NOT NULL) OR\r\n" +
                "\t              (notif.SendText = 1 AND emp.CellPhone IS NOT NULL)\r\n" +
                "\r\n" +
                "            UNION\r\n" +
                "\r\n" +
                "            SELECT\r\n" +
                "            notif.SourceLocationID,\r\n" +
                "            notif.DestEmployeeID,\r\n" +
                "            notif.DestGroupID,\r\n" +
                "            emp.Email,\r\n" +
                "            emp.Carrier,\r\n" +
                "            emp.CellPhone,\r\n" +
                "            notif.SendEmail,\r\n" +
                "            notif.SendText\r\n" +
                "            FROM\r\n" +
                "            Notifications_CTE notif\r\n" +
                "            INNER JOIN Employees emp ON emp.ID = notif.DestEmployeeID\r\n" +
                "            WHERE (notif.SendEmail = 1 AND emp.Email IS NOT NULL) OR\r\n" +
                "\t              (notif.SendText = 1 AND emp.CellPhone IS NOT NULL)", this.mDbConnection))

            {
                // The status enum is sent as its integer value, which is compared with both
                // Notifications.StatusID and StatusTypes.ID.
                command.Parameters.Add(DalFactory.GetDbParameter("@status", SqlDbType.Int, (int)status));
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));

                var outputList = new List<NotificationOut>();

                using (var dr = command.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        // NULL destinations become null ids, NULL email or phone become null
                        // strings, and a NULL carrier is cast from 0; only SendEmail is copied
                        // from the two channel flags.
                        outputList.Add(new NotificationOut
                        {
                            SourceId = Convert.ToInt32(dr["Source"]),
                            DestEmployeeId = Convert.IsDBNull(dr["DestEmp"]) ? (int?) null : Convert.ToInt32(dr["DestEmp"]),
                            DestGroupId = Convert.IsDBNull(dr["DestGroup"]) ? (int?) null : Convert.ToInt32(dr["DestGroup"]),
                            EmailAddress = Convert.IsDBNull(dr["Email"]) ? null : Convert.ToString(dr["Email"]),
                            Carrier = (NotificationTextCarriers)(Convert.IsDBNull(dr["Carrier"]) ? 0 : Convert.ToInt32(dr["Carrier"])),
                            CellPhone = Convert.IsDBNull(dr["CellPhone"]) ? null : Convert.ToString(dr["CellPhone"]),
                            SendEmail = Convert.ToBoolean(dr["SendEmail"])
                        });
                    }
                }

                return outputList;
            }
        }

        /// <summary>
        /// Returns the merged settings for one source and destination pair, or null when no row
        /// matches. If both ids are set, rows for both destinations can match; they form separate
        /// updates and only the first in sort order is returned, which on SQL Server is the group
        /// one because NULL employee ids sort first.
        /// </summary>
        public WcfNotificationUpdate GetForSourceAndDestination(WcfNotificationUpdate source)
        {
            using (DbCommand command = DalFactory.GetDbCommand("SELECT * \r\n" +
                "                FROM Notifications n\r\n" +
                "                WHERE n.SourceLocationID = @sourceLocationId AND ((DestEmployeeID IS NOT NULL AND DestEmployeeID = @destEmployeeId) OR (DestGroupID IS NOT NULL AND DestGroupID = @destGroupId))\r\n" +
                "                " + ORDER_BY_CLAUSE, this.mDbConnection))
            {
                //Source Location ID should always have a value
                command.Parameters.Add(DalFactory.GetDbParameter("@sourceLocationId", SqlDbType.Int, source.SourceLocationId));
                command.Parameters.Add(DalFactory.GetDbParameter("@destEmployeeId", SqlDbType.Int, (source.DestEmployeeId.HasValue ? (object)source.DestEmployeeId.Value : DBNull.Value)));
                command.Parameters.Add(DalFactory.GetDbParameter("@destGroupId", SqlDbType.Int, (source.DestGroupId.HasValue ? (object)source.DestGroupId.Value : DBNull.Value)));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    // The reader groups rows by pair, so FirstOrDefault picks one whole update
                    // rather than a single row.
                    return ReadUpdateListFromDataReader(dr).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Returns one merged update per destination configured for this source location, in sort
        /// order.
        /// </summary>
        public List<WcfNotificationUpdate> GetForSourceLocation(int sourceLocationId)
        {
            using (DbCommand command = DalFactory.GetDbCommand("SELECT * \r\n" +
                "                FROM Notifications n\r\n" +
                "                WHERE n.SourceLocationID = @sourceLocationId\r\n" +
                "                " + ORDER_BY_CLAUSE, this.mDbConnection))
            {
                //Source Location ID should always have a value
                command.Parameters.Add(DalFactory.GetDbParameter("@sourceLocationId", SqlDbType.Int, sourceLocationId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    return ReadUpdateListFromDataReader(dr);
                }
            }
        }

        /// <summary>
        /// Collects settings addressed to the employee directly, then settings of every group the
        /// employee belongs to, and returns them in that order.
        /// </summary>
        public List<WcfNotificationUpdate> GetForEmployee(int destEmployeeId)
        {
            List<WcfNotificationUpdate> returnList;

            using (DbCommand command = DalFactory.GetDbCommand("SELECT * \r\n" +
                "                FROM Notifications n\r\n" +
                "                WHERE n.DestEmployeeID = @destEmployeeId\r\n" +
                "                " + ORDER_BY_CLAUSE, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@destEmployeeId", SqlDbType.Int, destEmployeeId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    returnList = ReadUpdateListFromDataReader(dr);
                }
            }

            // The join adds Employees_Groups columns to SELECT *, but the reader looks columns up
            // by name so they are ignored; the rows keep the group destination, not the employee.
            using (DbCommand command = DalFactory.GetDbCommand("SELECT * \r\n" +
                "                FROM Notifications n\r\n" +
                "                INNER JOIN Employees_Groups eg ON n.DestGroupID = eg.GroupID\r\n" +
                "                WHERE eg.EmployeeID = @destEmployeeId\r\n" +
                "                " + ORDER_BY_CLAUSE, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@destEmployeeId", SqlDbType.Int, destEmployeeId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    // Group results are appended after the direct ones, each part sorted by its
                    // own query.
                    returnList.AddRange(ReadUpdateListFromDataReader(dr));
                }
            }

            return returnList;
        }

        public List<WcfNotificationUpdate> GetForGroup(int destGroupId)
        {
            using (DbCommand command = DalFactory.GetDbCommand("SELECT * \r\n" +
                "                FROM Notifications n\r\n" +
                "                WHERE n.DestGroupID = @destGroupId\r\n" +
                "                " + ORDER_BY_CLAUSE, this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@destGroupId", SqlDbType.Int, destGroupId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    return ReadUpdateListFromDataReader(dr);
                }
            }
        }

        private void DeleteWithTargetIdWhereClause(string whereClause, int targetId)
        {
            using (DbCommand command = DalFactory.GetDbCommand("DELETE FROM Notifications " + whereClause,
                this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetID", SqlDbType.Int, targetId));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes and returns the removed rows in one batch. OUTPUT DELETED.* writes whole
        /// Notifications rows into the table variable, so its columns must match the Notifications
        /// columns in number and order, starting with ID. The final SELECT sorts by ORDER_BY_CLAUSE
        /// because the grouping reader needs pairs together, and passing true marks each returned
        /// update as deleted.
        /// </summary>
        private List<WcfNotificationUpdate> DeleteWithTargetIdWhereClauseAndReturnDeleted(string whereClause, int targetId)
        {
            using (DbCommand command = DalFactory.GetDbCommand("DECLARE @deletedTemp TABLE\r\n" +
                "                (\r\n" +
                "                    ID  int,\r\n" +
                "                    SourceLocationID int,\r\n" +
                "                    DestEmployeeID int NULL,\r\n" +
                "                    DestGroupID int NULL,\r\n" +
                "                    StatusID int,\r\n" +
                "                    AllStatuses bit,\r\n" +
                "                    Alerts bit,\r\n" +
                "                    SendEmail bit,\r\n" +
                "                    SendText bit\r\n" +
                "                );\r\n" +
                "\r\n" +
                "                DELETE FROM Notifications\r\n" +
                "                OUTPUT DELETED.* INTO @deletedTemp\r\n" +
                "                " + whereClause + ";\r\n" +
                "\r\n" +
                "                SELECT * FROM @deletedTemp " + ORDER_BY_CLAUSE, this.mDbConnection))

            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetID", SqlDbType.Int, targetId));

                using (DbDataReader dr = command.ExecuteReader())
                {
                    return ReadUpdateListFromDataReader(dr, true);
                }
            }
        }

        /// <summary>
        /// Maps each row to one WcfNotification; a row with an employee id is read as an employee
        /// rule and its group id is not read, and a NULL StatusID leaves StatusId unset.
        /// </summary>
        public List<WcfNotification> ReadListFromDataReader(DbDataReader dr)
        {
            var notifications = new List<WcfNotification>();

            while (dr.Read())
            {
                var notification = new WcfNotification();
                notification.SourceLocationId = Convert.ToInt32(dr["SourceLocationID"]);

                if (!Convert.IsDBNull(dr["DestEmployeeID"]))
                {
                    //notification for employee
                    notification.DestEmployeeId = Convert.ToInt32(dr["DestEmployeeID"]);

                }
                else
                {
                    //notification for group
                    notification.DestGroupId = Convert.ToInt32(dr["DestGroupID"]);
                }


                if (!Convert.IsDBNull(dr["StatusID"]))
                {
                    //notificaiton for a single status
                    notification.StatusId = Convert.ToInt32(dr["StatusID"]);
                }


                notification.AllStatuses = Convert.ToBoolean(dr["AllStatuses"]);
                notification.Alerts = Convert.ToBoolean(dr["Alerts"]);
                notification.SendEmail = Convert.ToBoolean(dr["SendEmail"]);
                notification.SendText = Convert.ToBoolean(dr["SendText"]);

                notifications.Add(notification);
            }

            return notifications;
        }

        /// <summary>
        /// Folds consecutive rows with the same source, employee and group into one update, relying
        /// on the reader being sorted by ORDER_BY_CLAUSE. Example: rows (1, employee 5, status 3
        /// email), (1, employee 5, all statuses text), (1, group 2, alerts email) yield two
        /// updates: employee 5 with EmailEvents [3] and TextAllStatuses, then group 2 with
        /// EmailAlerts. No rows gives an empty list.
        /// </summary>
        public List<WcfNotificationUpdate> ReadUpdateListFromDataReader(DbDataReader dr, bool deleted = false)
        {
            var returnList = new List<WcfNotificationUpdate>();
            WcfNotificationUpdate retNew = null;

            List<ToolStatuses> textEvents = new List<ToolStatuses>();
            List<ToolStatuses> emailEvents = new List<ToolStatuses>();

            while (dr.Read())
            {
                var notification = new WcfNotificationUpdate();
                notification.SourceLocationId = Convert.ToInt32(dr["SourceLocationID"]);

                // Only one destination is read per row, matching the employee-or-group rows that
                // Add writes.
                if (!Convert.IsDBNull(dr["DestEmployeeID"]))
                {
                    //notification for employee
                    notification.DestEmployeeId = Convert.ToInt32(dr["DestEmployeeID"]);

                }
                else
                {
                    //notification for group
                    notification.DestGroupId = Convert.ToInt32(dr["DestGroupID"]);
                }
                // Only the first row of each pair is kept as the update, so its Delete value is
                // the one returned.
                notification.Delete = deleted;

                // On the first row the pending update is that row itself, so the key comparison
                // below is equal and nothing is flushed yet.
                if(retNew == null)
                    retNew = notification;

                // A different key means the previous pair is complete: its collected event lists
                // are attached, the lists are emptied, and the current row starts a new pending
                // update.
                if (retNew.SourceLocationId != notification.SourceLocationId || retNew.DestGroupId != notification.DestGroupId || retNew.DestEmployeeId != notification.DestEmployeeId)
                {
                    //add the item to the list so far
                    retNew.TextEvents = textEvents.ToArray();
                    retNew.EmailEvents = emailEvents.ToArray();

                    //clear the lists for future use;
                    emailEvents.Clear();
                    // ToArray copies the lists into new arrays, so clearing them does not change
                    // the events already attached to the finished update.
                    textEvents.Clear();

                    returnList.Add(retNew);
                    retNew = notification;
                }

               

                //from here on out we'll just keep combining the settings into the same return item
                if (Convert.ToBoolean(dr["AllStatuses"]) && Convert.ToBoolean(dr["SendEmail"]))
                    retNew.EmailAllStatuses = true;

                // Flags are only ever set, never cleared, so any row of the pair with the setting
                // turns it on for the merged update.
                if (Convert.ToBoolean(dr["AllStatuses"]) && Convert.ToBoolean(dr["SendText"]))
                    retNew.TextAllStatuses = true;

                if (Convert.ToBoolean(dr["Alerts"]) && Convert.ToBoolean(dr["SendEmail"]))
                    retNew.EmailAlerts = true;

                if (Convert.ToBoolean(dr["Alerts"]) && Convert.ToBoolean(dr["SendText"]))
                    retNew.TextAlerts = true;

                // Rows for a single status add that status to the email list, the text list or
                // both, according to their channel flags.
                if (!Convert.IsDBNull(dr["StatusID"]))
                {
                    var status = (ToolStatuses) Convert.ToInt32(dr["StatusID"]);
                    if (Convert.ToBoolean(dr["SendEmail"]))
                    {
                        emailEvents.Add(status);
                    }

                    if (Convert.ToBoolean(dr["SendText"]))
                    {
                        textEvents.Add(status);
                    }
                }
            }

            //if we ended up having a bundle of notifications in the return new that hasnt been added then add it
            if (retNew != null)
            {
                //add the item to the list so far
                retNew.TextEvents = textEvents.ToArray();
                // The last pair is never followed by a key change inside the loop, so it is
                // completed and added here.
                retNew.EmailEvents = emailEvents.ToArray();

                returnList.Add(retNew);
            }

            return returnList;
        }
    }
}
