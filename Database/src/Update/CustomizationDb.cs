/*
 * Stores customizations in Customizations and, in two relation tables, which customization each
 * employee or location uses as its default for a customization type. The private helpers take the
 * relation table and owner column, and the public Employee and Location members only bind them to
 * one table or the other. Rows written through SetDefault leave an owner with one default per
 * type, because it deletes the owner's row of that type before inserting the new one.
 */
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
    /// Customizations and the employees and locations that use one as their default for its type
    /// (EmployeeDefaultCustomizations, LocationDefaultCustomizations).
    /// </summary>
    public class CustomizationDb : IDbUpdaterFull<WcfCustomization>, IDbUpdaterBulk<WcfCustomization>, IDbDeleteById
    {
        private const string EmployeeTable = "EmployeeDefaultCustomizations";
        private const string LocationTable = "LocationDefaultCustomizations";
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public CustomizationDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// These column values are shared by Add and Update. The type enum goes in as its int
        /// value, and a null Name or SerializedData is stored as NULL.
        /// </summary>
        private static (string column, SqlDbType type, object value)[] Values(WcfCustomization item)
        {
            return new (string, SqlDbType, object)[]
            {
                ("CustomizationType", SqlDbType.Int, (int)item.CustomizationType), ("Name", SqlDbType.NVarChar, item.Name),
                ("OwnerId", SqlDbType.Int, item.OwnerId), ("SerializedData", SqlDbType.NVarChar, item.SerializedData)
            };
        }

        public void Add(WcfCustomization item)
        {
            // With identity keys the database makes the ID and it is written back to the item;
            // otherwise the item's own ID is stored and returned unchanged.
            item.ID = Insert(mDbConnection, "Customizations", mUseIdentityPK, "ID", item.ID, Values(item));
        }

        /// <summary>
        /// DbSyncer reaches this through reflection. ID is always written here, so every item must
        /// already carry its key.
        /// </summary>
        public void Add(List<WcfCustomization> items)
        {
            BulkInsert(mDbConnection, "Customizations", items,
                new[] { ("ID", typeof(int)), ("CustomizationType", typeof(int)), ("Name", typeof(string)), ("OwnerId", typeof(int)), ("SerializedData", typeof(string)) },
                i => new object[] { i.ID, (int)i.CustomizationType, i.Name, i.OwnerId, i.SerializedData });
        }

        public void Update(WcfCustomization item)
        {
            DbCommandHelper.Update(mDbConnection, "Customizations", ("ID", SqlDbType.Int, item.ID), Values(item));
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "Customizations", "ID", id);
        }

        /// <summary>
        /// Row values follow the column order: owner id, then the type as an int, then the
        /// customization id. An empty list writes nothing.
        /// </summary>
        private void AddRelations(string table, string ownerColumn, List<WcfCustomizationRelation> relations)
        {
            BulkInsert(mDbConnection, table, relations,
                new[] { (ownerColumn, typeof(int)), ("CustomizationType", typeof(int)), ("CustomizationId", typeof(int)) },
                r => new object[] { r.OwnerId, (int)r.CustomizationType, r.CustomizationId });
        }

        public void AddEmployeeRelations(List<WcfCustomizationRelation> relations) => AddRelations(EmployeeTable, "EmployeeId", relations);

        public void AddLocationRelations(List<WcfCustomizationRelation> relations) => AddRelations(LocationTable, "LocationId", relations);

        /// <summary>
        /// Makes the customization the owner's default for its type, replacing the one it had.
        /// </summary>
        private void SetDefault(string table, string ownerColumn, WcfCustomization item, int ownerId)
        {
            // Both statements run in one command, so the owner's old default of this type is gone
            // before the new row goes in. Example: employee 4 has customization 10 as its type 1
            // default; setting customization 12 of type 1 deletes the row for 10 and inserts 4, 1,
            // 12.
            Execute(mDbConnection, $@"DELETE FROM {table} WHERE {ownerColumn} = @ownerId AND CustomizationType = @type;
INSERT INTO {table} ({ownerColumn}, CustomizationType, CustomizationId) VALUES (@ownerId, @type, @id);",
                Param("@ownerId", SqlDbType.Int, ownerId), Param("@type", SqlDbType.Int, (int)item.CustomizationType), Param("@id", SqlDbType.Int, item.ID));
        }

        private void ClearDefault(string table, string ownerColumn, WcfCustomization item, int ownerId)
        {
            // This matches the customization id rather than the type, so if the owner's default is
            // now a different customization, that row stays.
            Execute(mDbConnection, $"DELETE FROM {table} WHERE {ownerColumn} = @ownerId AND CustomizationId = @id",
                Param("@ownerId", SqlDbType.Int, ownerId), Param("@id", SqlDbType.Int, item.ID));
        }

        private int? GetDefaultIdForType(string table, string ownerColumn, int ownerId, CustomizationTypes type)
        {
            // Scalar gives null both when the owner has no row for the type and when the column is
            // NULL; either way no default is returned.
            var id = Scalar(mDbConnection, $"SELECT CustomizationId FROM {table} WHERE {ownerColumn} = @ownerId AND CustomizationType = @type",
                Param("@ownerId", SqlDbType.Int, ownerId), Param("@type", SqlDbType.Int, (int)type));
            return id == null ? (int?)null : Convert.ToInt32(id);
        }

        /// <summary>
        /// Makes the customization the default of exactly the given owners; null or empty takes it
        /// from every owner.
        /// </summary>
        private void UpdateRelationships(string table, string ownerColumn, WcfCustomization item, List<int> ownerIds)
        {
            // All current links of this customization are dropped first, so owners missing from
            // the list lose it. Duplicates are removed before each owner is set, and each
            // SetDefault also replaces any other default of the same type that owner had. Example:
            // ids 5, 5, 7 give two SetDefault calls, one for 5 and one for 7.
            DbCommandHelper.Delete(mDbConnection, table, "CustomizationId", item.ID);
            (ownerIds ?? new List<int>()).Distinct().ToList().ForEach(ownerId => SetDefault(table, ownerColumn, item, ownerId));
        }

        public void SetEmployeeDefault(WcfCustomization item, int employeeId) => SetDefault(EmployeeTable, "EmployeeId", item, employeeId);

        public void ClearEmployeeDefault(WcfCustomization item, int employeeId) => ClearDefault(EmployeeTable, "EmployeeId", item, employeeId);

        public int? GetEmployeeDefaultIdForType(int employeeId, CustomizationTypes type) => GetDefaultIdForType(EmployeeTable, "EmployeeId", employeeId, type);

        public void UpdateEmployeeRelationships(WcfCustomization item, List<int> employeeIds) => UpdateRelationships(EmployeeTable, "EmployeeId", item, employeeIds);

        public void SetLocationDefault(WcfCustomization item, int locationId) => SetDefault(LocationTable, "LocationId", item, locationId);

        public void ClearLocationDefault(WcfCustomization item, int locationId) => ClearDefault(LocationTable, "LocationId", item, locationId);

        public int? GetLocationDefaultIdForType(int locationId, CustomizationTypes type) => GetDefaultIdForType(LocationTable, "LocationId", locationId, type);

        public void UpdateLocationRelationships(WcfCustomization item, List<int> locationIds) => UpdateRelationships(LocationTable, "LocationId", item, locationIds);
    }
}
