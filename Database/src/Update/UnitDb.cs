using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Units of issue, each named by a CustomText row.
    /// </summary>
    public class UnitDb : IDbUpdaterFull<WcfUnit>, IDbUpdaterBulk<WcfUnit>, IDbDelete<WcfUnit>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public UnitDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// The text is written first so the row can refer to it; new Ids are written back.
        /// </summary>
        public void Add(WcfUnit item)
        {
            new CustomTextDb(mDbConnection, mUseIdentityPK).Add(item.CustomText);
            item.Id = Insert(mDbConnection, "Units", mUseIdentityPK, "ID", item.Id,
                ("CustomTextID", SqlDbType.Int, item.CustomText.Id), ("AllowDecimals", SqlDbType.Bit, item.AllowDecimals));
        }

        /// <summary>
        /// Bulk path; the rows keep their Ids and their texts must already be stored.
        /// </summary>
        public void Add(List<WcfUnit> items)
        {
            BulkInsert(mDbConnection, "Units", items, new[] { ("ID", typeof(int)), ("CustomTextID", typeof(int)), ("AllowDecimals", typeof(bool)) },
                i => new object[] { i.Id, i.CustomText?.Id, i.AllowDecimals });
        }

        public void Update(WcfUnit item)
        {
            var customTextId = Scalar(mDbConnection, "SELECT CustomTextID FROM Units WHERE ID = @id", Param("@id", SqlDbType.Int, item.Id));
            if (customTextId != null)
                item.CustomText.Id = Convert.ToInt32(customTextId);
            new CustomTextDb(mDbConnection, mUseIdentityPK).Update(item.CustomText);
            DbCommandHelper.Update(mDbConnection, "Units", ("ID", SqlDbType.Int, item.Id), ("AllowDecimals", SqlDbType.Bit, item.AllowDecimals));
        }

        /// <summary>
        /// Removes the row and its text; the text is found from the row, so the item needs only its
        /// Id.
        /// </summary>
        public void Delete(WcfUnit item)
        {
            var customTextId = Scalar(mDbConnection, "SELECT CustomTextID FROM Units WHERE ID = @id", Param("@id", SqlDbType.Int, item.Id));
            DbCommandHelper.Delete(mDbConnection, "Units", "ID", item.Id);
            if (customTextId != null)
                DbCommandHelper.Delete(mDbConnection, "CustomText", "ID", Convert.ToInt32(customTextId));
        }
    }
}
