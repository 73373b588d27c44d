/*
 * Stores and reads the trained signature rows of pockets through the shared DbCommandHelper calls.
 * Both Add overloads end in one bulk insert, so single and batch writes use the same column
 * layout. Deletes go by pocket id, and the one read joins Pockets so that only pockets of the
 * constructor's location are found.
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
    /// PocketSignatures: the trained signature of each pocket of one device location.
    /// </summary>
    public class PocketSignaturesDb : IDbUpdater<WcfPocketSignature>, IDbUpdaterBulk<WcfPocketSignature>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;
        /// <summary>
        /// Used only by GetByPocketId; Add and Delete do not check it.
        /// </summary>
        private readonly int mLocationId;

        /// <summary>
        /// Reads are limited to the pockets of the location.
        /// </summary>
        public PocketSignaturesDb(DbConnection dbConnection, int locationId)
        {
            mDbConnection = dbConnection;
            mLocationId = locationId;
        }

        public void Add(WcfPocketSignature item)
        {
            // Wrapping the single item in a list sends it through the bulk path, so there is only
            // one column mapping to keep in step with the table.
            Add(new List<WcfPocketSignature> { item });
        }

        public void Add(List<WcfPocketSignature> items)
        {
            // The column list and the row projection are matched by position. TrainingType is
            // stored as its int value and turned back into the enum by the cast in GetByPocketId.
            BulkInsert(mDbConnection, "PocketSignatures", items,
                new[] { ("PocketID", typeof(int)), ("TimeUpdated", typeof(DateTime)), ("TrainingType", typeof(int)), ("Signature", typeof(string)), ("Constants", typeof(string)) },
                i => new object[] { i.PocketID, i.TimeUpdated, (int)i.TrainingType, i.Signature, i.Constants });
        }

        public void Delete(int pocketId)
        {
            DbCommandHelper.Delete(mDbConnection, "PocketSignatures", "PocketID", pocketId);
        }

        public WcfPocketSignature GetByPocketId(int pocketId)
        {
            // Returns null when the pocket has no signature or belongs to another location,
            // because the join and the location filter then yield no row.
            return Read(mDbConnection, @"SELECT ps.PocketID, ps.TimeUpdated, ps.TrainingType, ps.Signature, ps.Constants
FROM PocketSignatures ps INNER JOIN Pockets p ON p.ID = ps.PocketID
WHERE ps.PocketID = @pocketId AND p.LocationID = @locationId",
                r => new WcfPocketSignature
                {
                    PocketID = Convert.ToInt32(r["PocketID"]),
                    TimeUpdated = Convert.ToDateTime(r["TimeUpdated"]),
                    TrainingType = (PocketTrainingTypes)Convert.ToInt32(r["TrainingType"]),
                    Signature = DbCommandHelper.String(r, "Signature"),
                    Constants = DbCommandHelper.String(r, "Constants")
                },
                Param("@pocketId", SqlDbType.Int, pocketId), Param("@locationId", SqlDbType.Int, mLocationId)).FirstOrDefault();
        }
    }
}
