/*
 * Links master tools to the certifications they require in MasterTools_Certifications, one row per
 * pair. Rows are added singly or in bulk, replaced as a set for one master tool, or removed for
 * one certification.
 */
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
    /// The certifications a master tool requires (MasterTools_Certifications), as relations with
    /// Id1 the master tool and Id2 the certification.
    /// </summary>
    public class MasterTools_CertificationsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        public MasterTools_CertificationsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "MasterTools_Certifications", ("MasterToolID", SqlDbType.Int, relation.Id1), ("CertificationID", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "MasterTools_Certifications", relations, new[] { ("MasterToolID", typeof(int)), ("CertificationID", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        /// <summary>
        /// Replaces the master tool's certifications.
        /// </summary>
        public void UpdateCertificationsForMasterTool(int masterToolId, List<int> certificationIds)
        {
            // Deleting first and then inserting the list makes the stored set equal the given ids
            // instead of adding to the old ones.
            DbCommandHelper.Delete(mDbConnection, "MasterTools_Certifications", "MasterToolID", masterToolId);
            // Distinct drops repeated ids, so for ids 4, 4 and 7 only two rows are added, one with
            // certification 4 and one with 7.
            Add(certificationIds.Distinct().Select(c => new WcfIdRelation { Id1 = masterToolId, Id2 = c }).ToList());
        }

        public void DeleteAllForCertificationId(int certificationId)
        {
            // Removes the certification from every master tool that requires it.
            DbCommandHelper.Delete(mDbConnection, "MasterTools_Certifications", "CertificationID", certificationId);
        }
    }
}
