/*
 * Reads and filters rows of the MasterTools_Certifications table. Each row pairs a master tool id
 * (Id1) with a certification id (Id2). The composite key uses both columns. Lookups are offered by
 * master tool, by certification, or by every master tool used within one tool tree. Each lookup
 * builds its query with GetDbQuery and runs it through Get along with its parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class MasterTools_CertificationsGetter : AbstractGetter<WcfIdRelation, WcfIdRelation>
    {
        public override string Table { get; } = "MasterTools_Certifications";
        protected override string LocalAlias { get; } = "mc";
        protected override List<string> ColumnNames { get; } = new List<string>() { "MasterToolID", "CertificationID" };

        public MasterTools_CertificationsGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        /// <summary>
        /// Neither column alone identifies a row; the key is the pair.
        /// </summary>
        internal override string PrimaryKey => Alias + "_MasterToolID, " + Alias + "_CertificationID";
        /// <summary>
        /// A null key falls back to 0 for both parameters.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(WcfIdRelation key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>(Alias + ".MasterToolID = @masterToolID", DalFactory.GetDbParameter("@masterToolID", SqlDbType.Int, key?.Id1 ?? 0)),
                new Tuple<string, DbParameter>(Alias + ".CertificationID = @certificationID", DalFactory.GetDbParameter("@certificationID", SqlDbType.Int, key?.Id2 ?? 0))
            };
        }

        public List<WcfIdRelation> FilterByMasterToolId(int includedMasterToolId)
        {
            var filters = new List<string> { Alias + ".MasterToolID = @masterToolId" };
            var paramaters = new List<DbParameter> { DalFactory.GetDbParameter("@masterToolId", SqlDbType.Int, includedMasterToolId) };
            return Get(GetDbQuery(filters), paramaters);
        }

        public List<WcfIdRelation> FilterByTopParentTool(WcfTool topParentTool)
        {
            // With no tool given, an empty list is returned and no query is run.
            if (topParentTool == null)
            {
                return new List<WcfIdRelation>(0);
            }

            // The subquery collects the master tool ids of every tool whose ToolsParentChild row
            // names @topParentId as its top parent, plus the top parent's own master id. UNION
            // removes duplicates, so a top parent with master 2 holding two tools of master 5
            // gives masters {2, 5}.
            string inner = @"
INNER JOIN
(
	SELECT DISTINCT t.MasterToolID
	FROM Tools t
	INNER JOIN ToolsParentChild tpc ON tpc.ChildId = t.ID AND tpc.TopParentId = @topParentId

	UNION
    
	SELECT @topParentMasterId
) masters ON masters.MasterToolID = " + Alias + ".MasterToolID";
            var paramaters = new List<DbParameter> {
                DalFactory.GetDbParameter("@topParentId", SqlDbType.Int, topParentTool.ID),
                DalFactory.GetDbParameter("@topParentMasterId", SqlDbType.Int, topParentTool.MasterToolID)
            };
            return Get(GetDbQuery(filter: null, additionalJoins: inner), paramaters);
        }

        public List<WcfIdRelation> FilterByCertificationId(int includedCertificationId)
        {
            var filters = new List<string> { Alias + ".CertificationID = @certificationID" };
            var paramaters = new List<DbParameter> { DalFactory.GetDbParameter("@certificationID", SqlDbType.Int, includedCertificationId) };
            return Get(GetDbQuery(filters), paramaters);
        }

        public override WcfIdRelation ExtractFromDataReader(DbDataReader dr)
        {
            // A missing MasterToolID yields null rather than an item. Otherwise CertificationID is
            // read as a required int.
            int? id1 = ReadNullableInt(dr, "MasterToolID");
            if (id1 == null)
            {
                return null;
            }

            return new WcfIdRelation
            {
                Id1 = id1.Value,
                Id2 = ReadInt(dr, "CertificationID")
            };
        }
    }
}
