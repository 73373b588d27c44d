/*
 * Reads employee-to-certification links from EmployeeCertifications as id pairs, with Id1 holding
 * the employee id and Id2 the certification id. This is the reverse of AssignedTools, where Id1 is
 * the tool. The composite key, key filters and two filter methods all use these two columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class EmployeeCertificationsGetter : AbstractGetter<WcfIdRelation, WcfIdRelation>
    {
        public override string Table { get; } = "EmployeeCertifications";
        protected override string LocalAlias { get; } = "ec";
        protected override List<string> ColumnNames { get; } = new List<string> { "EmployeeId", "CertificationId" };

        public EmployeeCertificationsGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        /// <summary>
        /// Composite key over the aliased result columns, for example "ec_EmployeeId,
        /// ec_CertificationId" with no inherited alias.
        /// </summary>
        internal override string PrimaryKey => $"{Alias}_EmployeeId, {Alias}_CertificationId";
        /// <summary>
        /// A null key turns both parameters into 0.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(WcfIdRelation key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>($"{Alias}.EmployeeId = @employeeId", DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, key?.Id1 ?? 0)),
                new Tuple<string, DbParameter>($"{Alias}.CertificationId = @certificationId", DalFactory.GetDbParameter("@certificationId", SqlDbType.Int, key?.Id2 ?? 0))
            };
        }

        /// <summary>
        /// Returns all certifications of one employee.
        /// </summary>
        public List<WcfIdRelation> FilterByEmployeeId(int includedEmployeeId)
        {
            var filters = new List<string> { $"{Alias}.EmployeeId = @employeeId" };
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, includedEmployeeId) };
            return Get(GetDbQuery(filters), parameters);
        }

        /// <summary>
        /// Returns all employees holding one certification.
        /// </summary>
        public List<WcfIdRelation> FilterByCertificationId(int includedCertificationId)
        {
            var filters = new List<string> { $"{Alias}.CertificationId = @certificationId" };
            var parameters = new List<DbParameter> { DalFactory.GetDbParameter("@certificationId", SqlDbType.Int, includedCertificationId) };
            return Get(GetDbQuery(filters), parameters);
        }

        /// <summary>
        /// A null employee id is read as no link on this row and yields null; otherwise the
        /// certification id is read as non-null.
        /// </summary>
        public override WcfIdRelation ExtractFromDataReader(DbDataReader dr)
        {
            var id1 = ReadNullableInt(dr, "EmployeeId");
            return id1 == null ? null : new WcfIdRelation { Id1 = id1.Value, Id2 = ReadInt(dr, "CertificationId") };
        }
    }
}
