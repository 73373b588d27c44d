/*
 * Rewrites the id cells of finished report rows to employee and location names, in place. Columns
 * are chosen by matching header names against two fixed sets. Names are cached by kind and id for
 * the whole call, including misses, so each id is looked up at most once. A single connection
 * serves the whole pass and is disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Database;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    public static class ReportPostProcessing
    {
        private static readonly HashSet<string> mEmployeeColumns = new HashSet<string>
        {
            nameof(WcfEventLog.EmployeeId), nameof(WcfEventLog.AffectedEmployeeId)
        };

        private static readonly HashSet<string> mLocationColumns = new HashSet<string>
        {
            nameof(WcfEventLog.LocationSourceID), nameof(WcfEventLog.LocationDestID), nameof(WcfEventLog.ParentAffEmpID),
            nameof(WcfEventLog.ParentSourceID), nameof(WcfEventLog.ParentDestID), nameof(WcfEventLog.ParentGroupID)
        };

        /// <summary>
        /// Replaces the employee and location ids in the rows with names read from the database;
        /// employeeNameGetter, when given, names employees instead. The rows hold one value per
        /// header, in the headers' order.
        /// </summary>
        public static void SpecialColumnsPostProcessing(List<string[]> rows, List<ReportHeader> headers,
            Func<int, string> employeeNameGetter, DbConnectionStringBuilder connectionString)
        {
            var names = new Dictionary<string, string>();
            using (var connection = DalFactory.GetDbConnection(connectionString))
            {
                connection.Open();
                var employeeDb = new EmployeeDb(connection, true);
                var locationGetter = new WcfLocationGetter(connection);
                // Used only when no employeeNameGetter is passed. An unknown id gives null, which
                // leaves the cell unchanged.
                string EmployeeName(int id)
                {
                    var e = employeeDb.GetById(id);
                    return e == null ? null : EmployeeNameFormatter.FormatEmployeeName(e.FirstName, e.MiddleInitial, e.LastName, e.Title);
                }

                for (int column = 0; column < headers.Count; column++)
                {
                    bool isEmployee = mEmployeeColumns.Contains(headers[column].Name);
                    if (!isEmployee && !mLocationColumns.Contains(headers[column].Name))
                    {
                        continue;
                    }
                    foreach (var row in rows)
                    {
                        // Missing cells and cells that do not parse as integers, such as empty
                        // ones, are left unchanged.
                        if (column >= row.Length || !int.TryParse(row[column], out int id))
                        {
                            continue;
                        }
                        // The prefix keeps employee 5 and location 5 apart in the shared cache, as
                        // "e5" and "l5".
                        string key = (isEmployee ? "e" : "l") + id;
                        if (!names.TryGetValue(key, out string name))
                        {
                            name = isEmployee ? (employeeNameGetter ?? EmployeeName)(id) : locationGetter.GetByPrimaryKey(id)?.Name;
                            names[key] = name;
                        }
                        // A null name keeps the original id text.
                        row[column] = name ?? row[column];
                    }
                }
            }
        }
    }
}
