/*
 * Maps rows of the CompartmentEvents table into WcfCompartmentEvent objects, each holding a
 * compartment id and a serialized data string. The table is keyed by CompartmentID: primary-key
 * lookups and GetMaxId both use that column, and local id allocation is refused. Extraction reads
 * the id first and returns null when it is absent, as a left join with no matching row yields.
 */
using ToolControlSystem.Wcf;
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Database.Getters
{
    public class WcfCompartmentEventGetter : AbstractGetter<WcfCompartmentEvent>
    {
        public override string Table { get; } = "CompartmentEvents";
        protected override string LocalAlias { get; } = "ce";
        protected override List<string> ColumnNames { get; } = new List<string>() { "CompartmentID", "DataSerialized" };

        public WcfCompartmentEventGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }



        /// <summary>
        /// The key name joins Alias with the column, e.g. an Alias of ce gives ce_CompartmentID.
        /// </summary>
        internal override string PrimaryKey => Alias + "_CompartmentID";
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return new List<Tuple<string, DbParameter>>()
            {
                new Tuple<string, DbParameter>(Alias + ".CompartmentID = @targetId", DalFactory.GetDbParameter("@targetId", SqlDbType.Int, key)),
            };
        }

        public override int GetMaxId()
        {
            return GetMaxId("CompartmentID");
        }
        /// <summary>
        /// Rows take their id from the compartment, so no local id is allocated and every call
        /// throws NotSupportedException.
        /// </summary>
        public override int GetNextAvailableLocalId()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Used once the caller already holds a non-null CompartmentID.
        /// </summary>
        public WcfCompartmentEvent ExtractFromDataReader(DbDataReader dr, int id)
        {
            WcfCompartmentEvent item = new WcfCompartmentEvent(id,
                ReadString(dr, "DataSerialized"));
            return item;
        }
        public override WcfCompartmentEvent ExtractFromDataReader(DbDataReader dr)
        {
            int? id = ReadNullableInt(dr, "CompartmentID");
            if (id == null)
                return null;
            return ExtractFromDataReader(dr, id.Value);
        }
    }
}
