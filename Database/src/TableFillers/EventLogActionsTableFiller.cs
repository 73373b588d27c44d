/*
 * Rebuilds the EventLogActions table from scratch. It deletes the stored rows, then builds an
 * in-memory DataTable with one row per LogActions value, and bulk-inserts it. Each row holds the
 * action's integer code and its text in every Languages culture. The column order is ActionID
 * followed by one upper-cased culture code per language, and each row is filled in that same
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ToolControlSystem.Enums;

namespace Database.TableFillers
{
    public static class EventLogActionsTableFiller
    {
        public static void FillInEventLogActions(DbConnection dbConnection)
        {
            // Clearing first makes the bulk insert a replacement of the table's contents rather
            // than an addition to them.
            using (var delCmd = DalFactory.GetDbCommand("DELETE FROM EventLogActions", dbConnection))
            {
                delCmd.ExecuteNonQuery();
            }

            // The converter produces each action's text for a given culture through
            // ConvertToString.
            var typeConverter = TypeDescriptor.GetConverter(typeof(LogActions));
            var codes = Enum.GetValues(typeof(Languages)).Cast<Languages>().Select(lang => lang.ToCultureString()).ToList();
            using (var actionTable = new DataTable())
            {
                var cultureInfos = new List<CultureInfo>();
                actionTable.Columns.Add("ActionID", typeof(int));
                // The cultureInfos list grows in step with the columns, so index i of cultureInfos
                // matches column i + 1.
                foreach (var code in codes)
                {
                    actionTable.Columns.Add(code.ToUpperInvariant(), typeof(string));
                    cultureInfos.Add(new CultureInfo(code));
                }
                // One slot for ActionID plus one per language; three languages give a row of 4
                // values.
                var actionTableRowLength = cultureInfos.Count + 1;

                foreach (var action in Enum.GetValues(typeof(LogActions)).Cast<LogActions>())
                {
                    var actionTableRow = new object[actionTableRowLength];
                    actionTableRow[0] = (int)action;
                    for (var i = 0; i < cultureInfos.Count; i++)
                    {
                        var actionString = typeConverter.ConvertToString(null, cultureInfos[i], action);
                        // The i + 1 offset skips slot 0, which holds the ActionID.
                        actionTableRow[i + 1] = actionString;
                    }
                    actionTable.Rows.Add(actionTableRow);
                }
                DalFactory.BulkInsert(dbConnection, "EventLogActions", actionTable);
            }
        }
    }
}
