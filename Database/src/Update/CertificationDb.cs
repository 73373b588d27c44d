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
    /// Certifications, each named by a CustomText row.
    /// </summary>
    public class CertificationDb : IDbUpdaterFull<WcfCertification>, IDbUpdaterBulk<WcfCertification>, IDbDelete<WcfCertification>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        public CertificationDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// The text is written first so the row can refer to it; new Ids are written back.
        /// </summary>
        public void Add(WcfCertification item)
        {
            new CustomTextDb(mDbConnection, mUseIdentityPK).Add(item.CustomText);
            item.Id = Insert(mDbConnection, "Certifications", mUseIdentityPK, "ID", item.Id,
                ("CustomTextID", SqlDbType.Int, item.CustomText.Id), ("PinRequired", SqlDbType.Bit, item.PinRequired));
        }

        /// <summary>
        /// Bulk path; the rows keep their Ids and their texts must already be stored.
        /// </summary>
        public void Add(List<WcfCertification> items)
        {
            BulkInsert(mDbConnection, "Certifications", items, new[] { ("ID", typeof(int)), ("CustomTextID", typeof(int)), ("PinRequired", typeof(bool)) },
                i => new object[] { i.Id, i.CustomText?.Id, i.PinRequired });
        }

        public void Update(WcfCertification item)
        {
            var customTextId = Scalar(mDbConnection, "SELECT CustomTextID FROM Certifications WHERE ID = @id", Param("@id", SqlDbType.Int, item.Id));
            if (customTextId != null)
                item.CustomText.Id = Convert.ToInt32(customTextId);
            new CustomTextDb(mDbConnection, mUseIdentityPK).Update(item.CustomText);
            DbCommandHelper.Update(mDbConnection, "Certifications", ("ID", SqlDbType.Int, item.Id), ("PinRequired", SqlDbType.Bit, item.PinRequired));
        }

        /// <summary>
        /// Removes the row and its text; the text is found from the row, so the item needs only its
        /// Id.
        /// </summary>
        public void Delete(WcfCertification item)
        {
            var customTextId = Scalar(mDbConnection, "SELECT CustomTextID FROM Certifications WHERE ID = @id", Param("@id", SqlDbType.Int, item.Id));
            DbCommandHelper.Delete(mDbConnection, "Certifications", "ID", item.Id);
            if (customTextId != null)
                DbCommandHelper.Delete(mDbConnection, "CustomText", "ID", Convert.ToInt32(customTextId));
        }
    }
}
