/*
 * Writes a location's settings row in Configs, with LocationID as the key and every other column
 * read by reflection from the WcfConfig property named like the column. Values turns that name
 * list into typed parameters, which Add puts after the key and Update matches on the key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using System.Reflection;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Configs: the settings of a location, one row per location that has its own.
    /// </summary>
    public class ConfigDb : IDbUpdaterFull<WcfConfig>, IDbDeleteById
    {
        /// <summary>
        /// The columns written, each from the WcfConfig property of the same name.
        /// </summary>
        private static readonly string[] Columns =
        {
            "OptionsSerialized", "LocalFileServerId", "ArchiveImageOpenSaved", "ArchiveImageCloseSaved", "ReturnOthersToolPrompt",
            "InactivityTimeoutSeconds", "DrawerOpenTimeoutSeconds", "CribSessionTimeoutSeconds", "AdminSessionTimeoutSeconds",
            "PortalSessionTimeoutSeconds", "LockAtDrawerOpenTimeout", "CompleteDrawerOpenForce", "Language", "WorkOrderEntryEnabled",
            "VerifyRequires2ndBadge", "ArchiveImageQuality", "LogOutAlertWarning", "AudioAlertLevel", "RequireEmployeeSignature",
            "IssuedToolLockOut", "CompleteCribSessionOnBadgeScan", "RequireKitLocationInspection", "WorkLocationPromptOptions",
            "ToolCribNoAttendantSessions", "LockerHubAllowMultiSelectReturn", "ToolScanActions", "ToolConfirms", "RebootDayTimeMinutes",
            "WorkOrderUiOption", "ZoomIdEnabled", "TambourImage", "KeylessEntryInactivityTimeoutSeconds"
        };

        private readonly DbConnection mDbConnection;

        public ConfigDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Each name in Columns must be a public WcfConfig property, or GetProperty returns null
        /// and the GetValue call throws. The parameter type comes from the runtime value: a bool
        /// becomes Bit, a string NVarChar, an enum its int value, and anything else Int. A null
        /// string matches no case, so it falls to default and is stored as an Int-typed NULL. For
        /// example, an enum value whose underlying number is 2 is written as 2.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfConfig config)
        {
            return Columns.Select(c =>
            {
                var value = typeof(WcfConfig).GetProperty(c).GetValue(config);
                switch (value)
                {
                    case bool _: return (c, SqlDbType.Bit, value);
                    case string _: return (c, SqlDbType.NVarChar, value);
                    case Enum _: return (c, SqlDbType.Int, (object)Convert.ToInt32(value));
                    default: return (c, SqlDbType.Int, value);
                }
            }).ToArray();
        }

        public void Add(WcfConfig config)
        {
            // LocationID goes first, so the column list is the key followed by Columns in their
            // declared order.
            Insert(mDbConnection, "Configs", new[] { ("LocationID", SqlDbType.Int, (object)config.LocationId) }.Concat(Values(config)).ToArray());
        }

        public void Update(WcfConfig config)
        {
            DbCommandHelper.Update(mDbConnection, "Configs", ("LocationID", SqlDbType.Int, config.LocationId), Values(config));
        }

        public void Delete(int locationId)
        {
            DbCommandHelper.Delete(mDbConnection, "Configs", "LocationID", locationId);
        }
    }
}
