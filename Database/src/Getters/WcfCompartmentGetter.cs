/*
 * Reads the Compartments table into WcfCompartment objects and offers lookups by location, by
 * location plus compartment number, by tool, and by whether the held tool is deactivated. Each
 * lookup builds where clauses against this getter's Alias with named parameters. It passes them to
 * GetDbQuery and runs the result through Get, which turns rows into items via
 * ExtractFromDataReader. The single-item lookups take the first row, or null when nothing matches.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfCompartmentGetter : AbstractGetter<WcfCompartment>
    {
        public WcfCompartmentGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }



        public override string Table => "Compartments";
        protected override string LocalAlias => "cmpt";
        protected override List<string> ColumnNames { get; } = new List<string>()
        {
            "ID",
            "LocationID",
            "CompartmentNumber",
            "Type",
            "ToolID",
        };

        /// <summary>
        /// Seeded with this getter's JoinToParent so callers can add their own filters on top of
        /// the same join.
        /// </summary>
        public BasicQueryBuilder GetCompartmentQueryBuilderForFiltering()
        {
            return new BasicQueryBuilder(JoinToParent);
        }



        public List<WcfCompartment> FilterByDeviceLocation(int deviceLocationId)
        {
            List<string> wheres = new List<string>()
            {
                Alias + ".LocationID = @locationId",
            };
            List<DbParameter> dbParameters = new List<DbParameter>()
            {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, deviceLocationId)
            };
            return Get(GetDbQuery(wheres), dbParameters);
        }

        public WcfCompartment GetByDeviceLocationAndCompartmentNumber(int deviceLocationId, int compartmentNumber)
        {
            List<string> wheres = new List<string>()
            {
                Alias + ".LocationID = @locationId",
                Alias + ".CompartmentNumber = @compartmentNumber",
            };
            List<DbParameter> dbParameters = new List<DbParameter>()
            {
                DalFactory.GetDbParameter("@locationId", SqlDbType.Int, deviceLocationId),
                DalFactory.GetDbParameter("@compartmentNumber", SqlDbType.Int, compartmentNumber),
            };
            // If the location and number pair matches several rows, only the first is returned; no
            // match gives null.
            return Get(GetDbQuery(wheres), dbParameters).FirstOrDefault();
        }

        public WcfCompartment GetByToolId(int toolId)
        {
            List<string> wheres = new List<string>()
            {
                Alias + ".ToolID = @toolId",
            };
            List<DbParameter> dbParameters = new List<DbParameter>()
            {
                DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId),
            };
            // A tool found in more than one compartment still yields just the first row.
            return Get(GetDbQuery(wheres), dbParameters).FirstOrDefault();
        }

        public List<WcfCompartment> FilterByContainsDeactivatedTool()
        {
            // The tool getter inherits this getter's Alias so its table alias and join fit into
            // this query.
            var toolGetter = new WcfToolGetter(mDbConnection, Alias);

            // The filter is a literal with no parameters, so Get is called without a parameter
            // list.
            var wheres = $"{toolGetter.Alias}.Deactivated = 1";
            // Being an inner join, it drops compartments whose ToolId is null or has no tool row,
            // leaving only compartments that hold a deactivated tool.
            var joins = $"{toolGetter.InnerJoin}.ID = {Alias}.ToolId";

            return Get(GetDbQuery(wheres, joins));
        }

        public override WcfCompartment ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID means the row carries no compartment, so no item is built.
            int? id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;

            int locationId = ReadInt(dr, "LocationID");
            int num = ReadInt(dr, "CompartmentNumber");
            // Type is cast straight to CompartmentTypes, so an integer outside the enum still
            // converts without error. ToolID stays nullable for a compartment with no tool.
            WcfCompartment item = new WcfCompartment(id.Value,
                locationId,
                (CompartmentTypes)ReadInt(dr, "Type"),
                num,
                ReadNullableInt(dr, "ToolID"));
            return item;
        }
    }
}
