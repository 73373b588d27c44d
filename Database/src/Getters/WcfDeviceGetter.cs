/*
 * Reads device rows from the Devices table, keyed by the string SerialNumber, and maps each one to
 * a WcfDevice. Lookups by serial number go through GetPrimaryKeyFilters, and lookups by location
 * or tool go through the inherited GetByAlternate. The current device is found by a subquery on
 * the Parameters table. The tool-related filters all pass through one private overload, which adds
 * the Tools join and the Deactivated = 0 condition to whatever joins and filters the caller has
 * already built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Database.Update;
using ToolControlSystem.Enums;
using System.Linq;
using Common;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfDeviceGetter : AbstractGetter<WcfDevice, string>
    {
        protected override List<string> ColumnNames { get; } = new List<string>
            {"SerialNumber", "SoftwareVersion", "LastConnect", "InventoryLocationID", "ToolID", "DetectionTolerance", "PcInfo", "OsVersion", "HwInfo"};

        public WcfDeviceGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table
        {
            get { return "Devices"; }
        }

        protected override string LocalAlias
        {
            get { return "dev"; }
        }

        internal override string PrimaryKey
        {
            get { return Alias + "_SerialNumber"; }
        }

        /// <summary>
        /// Builds the single serial number condition and its parameter; a null key is replaced by a
        /// fixed literal, so the parameter value is never null.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(string key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>(
                    Alias + ".SerialNumber = @serialNumber",
                    DalFactory.GetDbParameter("@serialNumber", SqlDbType.Char, key ?? "aaaaaaaa"))
            };
        }

        public WcfDevice GetByInventoryLocationId(int inventoryLocationId)
        {
            return GetByAlternate("InventoryLocationID", inventoryLocationId);
        }

        public WcfDevice GetByToolId(int toolId)
        {
            return GetByAlternate("ToolID", toolId);
        }

        public WcfDevice GetForCurrentDevice()
        {
            // The parameter name is formatted into the SQL text, so the query carries no
            // parameters and null is passed for them; FirstOrDefault returns null when no device
            // has the stored serial number.
            var condition = string.Format(
                "{0}.SerialNumber = (SELECT ValueText FROM Parameters WHERE Name = '{1}')",
                Alias,
                ParameterNamesDevice.SerialNumber);
            return Get(GetDbQuery(condition), null).FirstOrDefault();
        }

        public List<WcfDevice> FilterByActiveToolCribs()
        {
            return FilterByLocationTypeAndToolNotDeactivated(LocationTypes.ToolCrib);
        }

        private List<WcfDevice> FilterByLocationTypeAndToolNotDeactivated(LocationTypes locationType)
        {
            // Joins each device to its inventory location so the location type can be tested, then
            // hands this filter and its parameter on to the Tools join below.
            var additionalJoins = "INNER JOIN Locations ON " + Alias + ".InventoryLocationID = Locations.ID";
            var filters = new List<string>
            {
                "Locations.LocationType = @locationType"
            };
            var parameters = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@locationType", SqlDbType.Int, (int) locationType)
            };

            return FilterByToolNotDeactivated(filters, parameters, additionalJoins);
        }

        public List<WcfDevice> FilterByToolNotDeactivated()
        {
            // With no caller filters, parameters or joins, this returns every device whose tool is
            // not deactivated.
            return FilterByToolNotDeactivated(null, null, null);
        }

        private List<WcfDevice> FilterByToolNotDeactivated(List<string> filters, List<DbParameter> parameters, string additionalJoins)
        {
            // Concatenating onto a null string gives just the Tools join text, and the leading
            // space separates it from any joins already present; because the join is INNER,
            // devices with a null ToolID drop out.
            additionalJoins = additionalJoins + " INNER JOIN Tools ON " + Alias + ".ToolID = Tools.ID";
            if (filters == null) filters = new List<string>();
            filters.Add("Tools.Deactivated = 0");

            return Get(GetDbQuery(filters, additionalJoins), parameters);
        }

        public List<WcfDevice> FilterBy(int offset, int limit, out int count, int? inventoryLocationID = null)
        {
            var additionalJoins = string.Empty;
            var filters = new List<string>();
            var parameters = new List<DbParameter>();

            if (inventoryLocationID.HasValue)
            {
                // Keeps devices whose inventory location has the given location as an ancestor in
                // LocationsClosure; the trailing space keeps this join apart from text appended
                // later.
                additionalJoins = additionalJoins + "INNER JOIN LocationsClosure lc ON lc.Descendant = " + Alias + ".InventoryLocationId ";
                filters.Add("lc.Ancestor = " + "@inventoryLocationID");
                parameters.Add(DalFactory.GetDbParameter(
                    "@inventoryLocationID",
                    SqlDbType.Int,
                    inventoryLocationID ?? EventLog.ROOT_LOCATION_ID));
            }

            // Without a location ID, the join text stays empty and both lists are passed empty, so
            // GetAll pages over all devices and sets count.
            return GetAll(offset, limit, out count, null, filters, additionalJoins, parameters);
        }

        public override WcfDevice ExtractFromDataReader(DbDataReader dr)
        {
            var serialNumber = ReadString(dr, "SerialNumber");
            // A null serial number yields null instead of a device.
            if (serialNumber == null) return null;

            return new WcfDevice
            {
                SerialNumber = serialNumber,
                SoftwareVersion = ReadString(dr, "SoftwareVersion"),
                LastConnect = ReadNullableDateTime(dr, "LastConnect"),
                InventoryLocationId = ReadInt(dr, "InventoryLocationID"),
                ToolId = ReadNullableInt(dr, "ToolID"),
                DetectionTolerance = ReadInt(dr, "DetectionTolerance"),
                PcInfo = ReadString(dr, "PcInfo"),
                OsVersion = ReadString(dr, "OsVersion"),
                HwInfo = ReadString(dr, "HwInfo")
            };
        }
    }
}
