using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Batteries: the batteries in the slots of each device location, keyed by serial number.
    /// </summary>
    public class BatteryDb : IDbUpdater<WcfBattery>, IDbUpdaterBulk<WcfBattery>
    {
        private static readonly (string column, Type type)[] Columns =
        {
            ("SerialNumber", typeof(string)), ("Slot", typeof(int)), ("UpsSlot", typeof(bool)), ("LocationID", typeof(int)), ("ChargeLevel", typeof(int)),
            ("ChargeCapacity", typeof(int)), ("BatteryState", typeof(int)), ("LastUpdatedTime", typeof(DateTime)), ("ManufacturingDate", typeof(DateTime)),
            ("TemperatureDegF", typeof(double)), ("ChargingStatus", typeof(int)), ("SafetyStatus", typeof(int))
        };

        private readonly DbConnection mDbConnection;

        public BatteryDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        // WcfBatteryGetter reads the charging and safety status as numbers: an unknown one is stored as 0.
        private static object[] Row(WcfBattery b)
        {
            return new object[] { b.SerialNumber, b.Slot, b.UpsSlot, b.LocationId, b.ChargeLevel, b.ChargeCapacity, (int)b.BatteryState,
                b.LastUpdatedTime, b.ManufacturingDate, b.TemperatureDegF, b.ChargingStatus ?? 0, b.SafetyStatus ?? 0 };
        }

        public void Add(WcfBattery battery)
        {
            Add(new List<WcfBattery> { battery });
        }

        public void Add(List<WcfBattery> batteries)
        {
            BulkInsert(mDbConnection, "Batteries", batteries, Columns, Row);
        }

        public void DeleteAll()
        {
            Execute(mDbConnection, "DELETE FROM Batteries");
        }

        /// <summary>
        /// Replaces the batteries stored for the device location with the ones it reported.
        /// </summary>
        public void UpdateBatteryStatesForLocation(int locationId, List<WcfBattery> batteries)
        {
            DbCommandHelper.Delete(mDbConnection, "Batteries", "LocationID", locationId);
            Add(batteries.Select(b => { var copy = b.Clone<WcfBattery>(); copy.LocationId = locationId; return copy; }).ToList());
        }
    }
}
