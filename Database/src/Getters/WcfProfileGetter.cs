/*
 * Reads Profiles rows into WcfProfile objects, each with one boolean permission column for each
 * name in the Permissions enum. FilterByActive keeps profiles that have no replacement. The
 * two-argument ExtractFromDataReader lets another getter build a profile from an id it has already
 * read.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfProfileGetter : AbstractGetter<WcfProfile>
    {
        public override string Table { get; } = "Profiles";
        protected override string LocalAlias { get; } = "prf";

        protected override List<string> ColumnNames { get; }

        public WcfProfileGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
            // The column list is built at construction: four fixed columns followed by every
            // Permissions name, so an enum with three members gives seven columns.
            ColumnNames = new List<string>
            {
                "ID",
                "Name",
                "ReplacementProfileId",
                "Protected",
            }.Concat(Enum.GetNames(typeof(Permissions))).ToList();
        }

        #region Custom Filters

        public List<WcfProfile> FilterByActive()
        {
            var dbQuery = $"{Alias}.ReplacementProfileId IS NULL";

            var result = Get(GetDbQuery(dbQuery));

            return result;
        }

        #endregion

        public override WcfProfile ExtractFromDataReader(DbDataReader dr)
        {
            return ExtractFromDataReader(dr, ReadNullableInt(dr, "ID"));
        }

        internal WcfProfile ExtractFromDataReader(DbDataReader dr, int? id)
        {
            if (id == null) { return null; }

            var permissionValues = Enum.GetValues(typeof(Permissions));
            // The array has one slot per enum value and is filled in enum order, each entry
            // pairing the value with the boolean read from the column of the same name.
            var permissions = new WcfPermission[permissionValues.Length];
            int counter = 0;
            foreach (var permissionEnum in permissionValues)
            {
                permissions[counter++] = new WcfPermission((Permissions)permissionEnum, ReadBoolean(dr, Enum.GetName(typeof(Permissions), permissionEnum)));
            }

            var result = new WcfProfile
            {
                Id = id.Value,
                Name = ReadString(dr, "Name"),
                ReplacementProfileId = ReadNullableInt(dr, "ReplacementProfileId"),
                Protected = ReadBoolean(dr, "Protected"),
                Permissions = permissions
            };

            return result;
        }
    }
}
