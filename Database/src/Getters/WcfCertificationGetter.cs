/*
 * Reads certifications from the Certifications table with their custom text, which comes from a
 * joined getter created when the base class requests joins. One lookup keeps only the
 * certifications linked to a master tool, through an inner join on the link table. Extraction
 * returns null for a row with no certification ID.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads certifications with their custom text joined on CustomTextID.
    /// </summary>
    public class WcfCertificationGetter : AbstractGetter<WcfCertification>
    {
        /// <summary>
        /// Assigned in GetJoinedGetters and used by ExtractFromDataReader, so the joins must be
        /// requested before rows are read.
        /// </summary>
        private WcfCustomTextGetter mWcfCustomTextGetter;
        public override string Table { get; } = "Certifications";
        protected override string LocalAlias { get; } = "cert";

        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "PinRequired"
        };


        public WcfCertificationGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfCustomTextGetter = new WcfCustomTextGetter(mDbConnection, Alias, "ID = " + Alias + ".CustomTextID");

            return new List<IQueryBuilder>
            {
                mWcfCustomTextGetter
            };
        }

        public List<WcfCertification> FilterByMasterToolId(int masterToolId)
        {
            // The master tool condition sits in the inner join itself, so only certifications
            // linked to that master tool are returned, with no WHERE filter.
            var additionalJoins = "INNER JOIN MasterTools_Certifications mtc ON " + Alias + ".ID = mtc.CertificationID AND mtc.MasterToolID = @masterToolID";

            var parameters = new List<DbParameter>
            {
               DalFactory.GetDbParameter("@masterToolID",SqlDbType.Int,masterToolId)
            };

            // Passing null as the filter leaves the join as the only restriction. A certification
            // linked to the same master tool by two link rows would appear twice.
            return Get(GetDbQuery(filter: null, additionalJoins: additionalJoins), parameters);
        }

        public override WcfCertification ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID means the row has no certification, as with a left join.
            var id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;

            return new WcfCertification
            {
                Id = id.Value,
                PinRequired = ReadBoolean(dr, "PinRequired"),
                CustomText = mWcfCustomTextGetter.ExtractFromDataReader(dr)
            };
        }
    }
}
