using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Location templates (LocationTemplates) and the generics each one holds
    /// (LocationTemplates_Generics).
    /// </summary>
    public class LocationTemplateDb : IDbUpdaterFull<WcfTemplateUpdate>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public LocationTemplateDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// With identity keys the new Id is written back to the template.
        /// </summary>
        public void Add(WcfTemplateUpdate item)
        {
            item.Id = Insert(mDbConnection, "LocationTemplates", mUseIdentityPK, "ID", item.Id, ("Name", SqlDbType.NVarChar, item.Name));
            AddGenerics(item);
        }

        /// <summary>
        /// Renames the template and, when Generics is given, replaces its generics.
        /// </summary>
        public void Update(WcfTemplateUpdate item)
        {
            if (item.Name != null)
                DbCommandHelper.Update(mDbConnection, "LocationTemplates", ("ID", SqlDbType.Int, item.Id), ("Name", SqlDbType.NVarChar, item.Name));
            if (item.Generics != null)
            {
                DbCommandHelper.Delete(mDbConnection, "LocationTemplates_Generics", "TemplateID", item.Id);
                AddGenerics(item);
            }
        }

        private void AddGenerics(WcfTemplateUpdate item)
        {
            BulkInsert(mDbConnection, "LocationTemplates_Generics", item.Generics ?? new WcfTemplateGenericJunction[0],
                new[] { ("TemplateID", typeof(int)), ("GenericID", typeof(int)), ("WorkOrderEnabled", typeof(bool)) },
                g => new object[] { item.Id, g.GenericId, g.WorkOrderEnabled });
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "LocationTemplates_Generics", "TemplateID", id);
            DbCommandHelper.Delete(mDbConnection, "LocationTemplates", "ID", id);
        }

        private List<WcfTemplateGenericJunction> GetGenerics(int templateId)
        {
            return Read(mDbConnection, "SELECT GenericID, WorkOrderEnabled FROM LocationTemplates_Generics WHERE TemplateID = @id",
                r => new WcfTemplateGenericJunction(Convert.ToInt32(r["GenericID"]), Convert.ToBoolean(r["WorkOrderEnabled"])),
                Param("@id", SqlDbType.Int, templateId));
        }

        /// <summary>
        /// The template with its generics, or null.
        /// </summary>
        public WcfTemplateUpdate GetById(int id)
        {
            var template = Read(mDbConnection, "SELECT ID, Name FROM LocationTemplates WHERE ID = @id",
                r => new WcfTemplateUpdate { Id = Convert.ToInt32(r["ID"]), Name = DbCommandHelper.String(r, "Name") },
                Param("@id", SqlDbType.Int, id)).FirstOrDefault();
            if (template != null)
                template.Generics = GetGenerics(id).ToArray();
            return template;
        }

        /// <summary>
        /// Id of the template with the name, or -1.
        /// </summary>
        public int GetIdByName(string name)
        {
            var id = Scalar(mDbConnection, "SELECT ID FROM LocationTemplates WHERE Name = @name", Param("@name", SqlDbType.NVarChar, name));
            return id == null ? -1 : Convert.ToInt32(id);
        }

        /// <summary>
        /// The template's id and name; a missing template has an empty name.
        /// </summary>
        public NameId GetTemplateNameDisplay(int id)
        {
            return new NameId(id, Convert.ToString(Scalar(mDbConnection, "SELECT Name FROM LocationTemplates WHERE ID = @id", Param("@id", SqlDbType.Int, id))) ?? string.Empty);
        }

        /// <summary>
        /// Every template's id and name, without generics.
        /// </summary>
        public List<WcfTemplateUpdate> GetListOfAllTemplatesOnly()
        {
            return Read(mDbConnection, "SELECT ID, Name FROM LocationTemplates",
                r => new WcfTemplateUpdate { Id = Convert.ToInt32(r["ID"]), Name = DbCommandHelper.String(r, "Name") });
        }

        /// <summary>
        /// Every template's generics, as templates carrying only their Id and Generics.
        /// </summary>
        public List<WcfTemplateUpdate> GetListOfAllLinksOnly()
        {
            return ReadInts(mDbConnection, "SELECT DISTINCT TemplateID FROM LocationTemplates_Generics")
                .Select(id => new WcfTemplateUpdate { Id = id, Generics = GetGenerics(id).ToArray() }).ToList();
        }
    }
}
