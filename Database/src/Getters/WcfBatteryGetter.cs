/*
 * Reads rows from the Batteries table, keyed by serial number, and maps each row to a battery
 * object. Lookups by key or by location build a filter string with a bound parameter and run it
 * through the base class's Get. A row with no serial number yields null.
 */
using ToolControlSystem.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;
using Newtonsoft.Json.Linq;

namespace Database.Getters
{
	/// <summary>
	/// Keyed by serial number string rather than an integer ID.
	/// </summary>
	public class WcfBatteryGetter : AbstractGetter<WcfBattery, string>
	{
		protected override List<string> ColumnNames { get; } = new List<string>
		{
			"SerialNumber",
			"Slot",
			"UpsSlot",
			"LocationID",
			"ChargeLevel",
			"ChargeCapacity",
			"BatteryState",
			"LastUpdatedTime",
			"ManufacturingDate",
			"TemperatureDegF",
			"ChargingStatus",
			"SafetyStatus"
		};

		public WcfBatteryGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

		public override string Table => "Batteries";

		protected override string LocalAlias => "bat";

		/// <summary>
		/// Uses the aliased column name as it appears in the select list, not Alias.SerialNumber.
		/// </summary>
		internal override string PrimaryKey => Alias + "_SerialNumber";

		/// <summary>
		/// Returns a single filter with its parameter and binds the key as a fixed-length char
		/// value. A null key is replaced before binding, so the parameter is never null.
		/// </summary>
		internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(string key)
		{
			return new List<Tuple<string, DbParameter>>
			{
				{ new Tuple<string,DbParameter>(Alias + ".SerialNumber = @serialNumber", DalFactory.GetDbParameter("@serialNumber", SqlDbType.Char, key ?? "aaaaaaaa"))}
			};
		}

		public List<WcfBattery> FilterByLocationId(int locationId)
		{
			// Only batteries whose own LocationID equals the argument match; locations below it
			// are not included, unlike the closure-based location filters.
			var filters = new List<string>
			{
				Alias + ".LocationID = @locationId"
			};

			var parameters = new List<DbParameter>()
			{
				DalFactory.GetDbParameter("@locationId", SqlDbType.Int,(int)locationId),
			};
			return Get(GetDbQuery(filters), parameters);
		}

		public override WcfBattery ExtractFromDataReader(DbDataReader dr)
		{
			string serialNumber = ReadString(dr, "SerialNumber");
			// A null serial number means no battery on this row, as with a left join, so null is
			// returned.
			if (serialNumber == null)
				return null;

			// The remaining columns are read with non-nullable readers. BatteryState is cast
			// straight to its enum, so an integer with no named member still yields a value.
			return new WcfBattery
			{
				SerialNumber = serialNumber,
				Slot = ReadInt(dr, "Slot"),
				UpsSlot = ReadBoolean(dr, "UpsSlot"),
				LocationId = ReadInt(dr, "LocationID"),
				ChargeLevel = ReadInt(dr, "ChargeLevel"),
				ChargeCapacity = ReadInt(dr, "ChargeCapacity"),
				BatteryState = (BatteryState)ReadInt(dr, "BatteryState"),
				LastUpdatedTime = ReadDateTime(dr, "LastUpdatedTime"),
				ManufacturingDate = ReadDateTime(dr, "ManufacturingDate"),
				TemperatureDegF = ReadDouble(dr, "TemperatureDegF"),
				ChargingStatus = ReadInt(dr, "ChargingStatus"),
				SafetyStatus = ReadInt(dr, "SafetyStatus")
			};
		}
	}

}
