using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// LocationGenerics: generic places within a location (work areas, shelves) that kits and
    /// templates refer to. A generic is deactivated through its Deactivated type flag.
    /// </summary>
    public class LocationGenericDb : IDbUpdaterFull<WcfLocationGeneric>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public LocationGenericDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        public void Add(WcfLocationGeneric item)
        {
            item.Id = Insert(mDbConnection, "LocationGenerics", mUseIdentityPK, "ID", item.Id,
                ("Name", SqlDbType.NVarChar, item.Name), ("Types", SqlDbType.Int, (int)item.Types));
        }

        public void Update(WcfLocationGeneric item)
        {
            DbCommandHelper.Update(mDbConnection, "LocationGenerics", ("ID", SqlDbType.Int, item.Id),
                ("Name", SqlDbType.NVarChar, item.Name), ("Types", SqlDbType.Int, (int)item.Types));
        }

        public WcfLocationGeneric GetById(int id)
        {
            return new WcfLocationGenericGetter(mDbConnection).GetByPrimaryKey(id);
        }

        /// <summary>
        /// Id of the generic with the name, or -1.
        /// </summary>
        public int GetIdByName(string name)
        {
            var id = Scalar(mDbConnection, "SELECT ID FROM LocationGenerics WHERE Name = @name", Param("@name", SqlDbType.NVarChar, name));
            return id == null ? -1 : Convert.ToInt32(id);
        }

        /// <summary>
        /// All generics, or with types given only those having any of them.
        /// </summary>
        public List<WcfLocationGeneric> GetListOfAll(LocationGenericTypes? types)
        {
            var all = new WcfLocationGenericGetter(mDbConnection).GetAll();
            return types == null ? all : all.Where(g => (g.Types & types.Value) != 0).ToList();
        }
    }
}
