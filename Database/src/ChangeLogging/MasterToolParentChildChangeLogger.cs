/*
 * Produces event-log entries for a parent-child link between master tools, keyed by parent, child
 * and location generics id. A missing old link is logged as added. The method then compares
 * against a new link built from the same keys. The minimum and reload quantities each log
 * separately, with a localized label and their raw old and new values.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.LocalizedText;
using Database.Getters;

namespace Database.ChangeLogging
{
    public static class MasterToolParentChildChangeLogger
    {
        /// <summary>
        /// Logs any changes identified by the logger
        /// </summary>
        /// <returns>A list of the WCF event logs generated.</returns>
        public static List<WcfEventLog> LogChanges(this WcfMasterToolParentChild update, WcfMasterToolParentChild old, LogInfo info)
        {
            List<WcfEventLog> log = new List<WcfEventLog>();
            if (old == null)
            {
                log.Add(MasterToolParentChildLogBuilder.Added(info.LogTime, info.EmployeeId, update.ParentId, update.ChildId, update.LocationGenericsId));
                // The new link reuses the update's keys and passes 1M as the fourth constructor
                // argument, so the quantity checks compare against whatever that constructor sets
                // rather than against null.
                old = new WcfMasterToolParentChild(update.ParentId, update.ChildId, update.LocationGenericsId, 1M);
            }
            if (old.MinQuantity != update.MinQuantity)
            {
                // GUIStrings.MinQuantity supplies the localized label, and the quantities are
                // passed unconverted.
                log.Add(MasterToolParentChildLogBuilder.MinQuantityChanged(info.LogTime, info.EmployeeId, update.ParentId, update.ChildId, update.LocationGenericsId, GUIStrings.MinQuantity, old.MinQuantity, update.MinQuantity));
            }
            if (old.ReloadQuantity != update.ReloadQuantity)
            {
                log.Add(MasterToolParentChildLogBuilder.ReloadQuantityChanged(info.LogTime, info.EmployeeId, update.ParentId, update.ChildId, update.LocationGenericsId, GUIStrings.ReloadQuantity, old.ReloadQuantity, update.ReloadQuantity));
            }


            return log;
        }
    }
}
