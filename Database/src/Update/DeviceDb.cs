/*
 * Keeps the Devices table in step with WcfDevice objects, keyed by serial number. Values lists the
 * eight non-key columns shared by Add and Update; Add puts SerialNumber in front of them, and
 * Update matches on it. The bulk path names the same nine columns in its own list, in the order
 * its row lambda yields them. UpdateEquipmentInformation is static and opens its own connection
 * from a connection string, and only when at least one of the three equipment fields changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using Database.Getters;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Devices: each device by serial number, with its inventory location, its tool and its
    /// equipment information.
    /// </summary>
    public class DeviceDb : IDbUpdaterFull<WcfDevice>, IDbUpdaterBulk<WcfDevice>
    {
        private readonly DbConnection mDbConnection;

        public DeviceDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// SerialNumber is left out so Add can prepend it and Update can use it as the key.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfDevice item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("SoftwareVersion", SqlDbType.NVarChar, item.SoftwareVersion), ("LastConnect", SqlDbType.DateTime, item.LastConnect),
                ("InventoryLocationID", SqlDbType.Int, item.InventoryLocationId), ("ToolID", SqlDbType.Int, item.ToolId),
                ("DetectionTolerance", SqlDbType.Int, item.DetectionTolerance), ("PcInfo", SqlDbType.NVarChar, item.PcInfo),
                ("OsVersion", SqlDbType.NVarChar, item.OsVersion), ("HwInfo", SqlDbType.NVarChar, item.HwInfo)
            };
        }

        public void Add(WcfDevice item)
        {
            // The cast to object gives the serial-number tuple the same element type as the Values
            // tuples, so Concat can join them into one array.
            Insert(mDbConnection, "Devices", new[] { ("SerialNumber", SqlDbType.NVarChar, (object)item.SerialNumber) }.Concat(Values(item)).ToArray());
        }

        public void Add(List<WcfDevice> items)
        {
            // The type list and the row lambda follow the same order. LastConnect is typed
            // DateTime here, matching SqlDbType.DateTime in Values.
            BulkInsert(mDbConnection, "Devices", items,
                new[] { ("SerialNumber", typeof(string)), ("SoftwareVersion", typeof(string)), ("LastConnect", typeof(DateTime)), ("InventoryLocationID", typeof(int)),
                        ("ToolID", typeof(int)), ("DetectionTolerance", typeof(int)), ("PcInfo", typeof(string)), ("OsVersion", typeof(string)), ("HwInfo", typeof(string)) },
                i => new object[] { i.SerialNumber, i.SoftwareVersion, i.LastConnect, i.InventoryLocationId, i.ToolId, i.DetectionTolerance, i.PcInfo, i.OsVersion, i.HwInfo });
        }

        public void Update(WcfDevice item)
        {
            DbCommandHelper.Update(mDbConnection, "Devices", ("SerialNumber", SqlDbType.NVarChar, item.SerialNumber), Values(item));
        }

        /// <summary>
        /// Reads the device's processor, operating system and hardware information through the
        /// given functions (a null function leaves that field as it is) and stores whatever
        /// changed, in the device object and in its Devices row.
        /// </summary>
        public static void UpdateEquipmentInformation(DbConnectionStringBuilder dbConnectionString, WcfDevice device, Func<string> pcInfo, Func<string> osVersion, Func<string> hwInfo = null)
        {
            // Stays false when every getter is null or returns the value already held.
            var changed = false;
            string Read(Func<string> getter, string current)
            {
                // With a null getter the current value comes back unchanged, so that field cannot
                // count as changed.
                var value = getter == null ? current : getter();
                // String != compares by content. With PcInfo "A" and a getter returning "A",
                // changed stays false; if OsVersion then goes from "A" to "B", it becomes true.
                changed |= value != current;
                return value;
            }

            device.PcInfo = Read(pcInfo, device.PcInfo);
            device.OsVersion = Read(osVersion, device.OsVersion);
            device.HwInfo = Read(hwInfo, device.HwInfo);
            // The device object already holds the new values here; returning early skips opening a
            // connection when nothing differs.
            if (!changed)
                return;

            using (var dbConnection = DalFactory.GetDbConnection(dbConnectionString))
            {
                dbConnection.Open();
                // Only the three equipment columns are written; the row's other columns keep their
                // stored values.
                DbCommandHelper.Update(dbConnection, "Devices", ("SerialNumber", SqlDbType.NVarChar, device.SerialNumber),
                    ("PcInfo", SqlDbType.NVarChar, device.PcInfo), ("OsVersion", SqlDbType.NVarChar, device.OsVersion), ("HwInfo", SqlDbType.NVarChar, device.HwInfo));
            }
        }
    }
}
