/*
 * Keeps the EmployeeCertifications link table, where each row ties an employee id (Id1) to a
 * certification id (Id2). Rows are added one at a time or in bulk through a DataTable.
 * UpdateCertificationsForEmployee replaces an employee's whole set by deleting and then bulk
 * inserting, and DeleteAllForCertificationId removes one certification from every employee.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class EmployeeCertificationsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;
        public EmployeeCertificationsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation employeeCertification)
        {
            using (var command = DalFactory.GetDbCommand(
                @"INSERT INTO EmployeeCertifications (EmployeeId, CertificationId)
            VALUES (@employeeId, @certificationId)", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeCertification.Id1));
                command.Parameters.Add(DalFactory.GetDbParameter("@certificationId", SqlDbType.Int, employeeCertification.Id2));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Column names must match the table, and their order must match the Id1, Id2 order used in
        /// Rows.Add.
        /// </summary>
        public void Add(List<WcfIdRelation> employeeCertifications)
        {
            using (var dataTable = new DataTable())
            {
                dataTable.Columns.Add("EmployeeId", typeof(int));
                dataTable.Columns.Add("CertificationId", typeof(int));

                for (var i = 0; i < employeeCertifications.Count; i++)
                {
                    dataTable.Rows.Add(
                        employeeCertifications[i].Id1,
                        employeeCertifications[i].Id2);
                }
                DalFactory.BulkInsert(mDbConnection, "EmployeeCertifications", dataTable);
            }
        }

        /// <summary>
        /// Replaces rather than merges: every existing link for the employee is deleted first, then
        /// the given ids are inserted. Example: an employee with certifications 1 and 2 and a new
        /// list of 2 and 3 ends up with rows for 2 and 3.
        /// </summary>
        public void UpdateCertificationsForEmployee(int employeeId, List<int> certificationIds)
        {
            //delete
            using (var deleteCommand = DalFactory.GetDbCommand(
                @"DELETE FROM EmployeeCertifications WHERE EmployeeID = @employeeId", mDbConnection))
            {
                deleteCommand.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                deleteCommand.ExecuteNonQuery();
            }

            //insert
            if (certificationIds?.Count > 0)
            {
                var employeeCerts = certificationIds.Select(cert => new WcfIdRelation
                {
                    Id1 = employeeId,
                    Id2 = cert
                }).ToList();
                Add(employeeCerts);
            }
        }

        /// <summary>
        /// Removes the link rows of this certification for all employees; it does not touch any
        /// certification record itself.
        /// </summary>
        public void DeleteAllForCertificationId(int certificationId)
        {
            using (var deleteCommand = DalFactory.GetDbCommand(
                @"DELETE FROM EmployeeCertifications WHERE CertificationId = @certificationId", mDbConnection))
            {
                deleteCommand.Parameters.Add(DalFactory.GetDbParameter("@certificationId", SqlDbType.Int, certificationId));
                deleteCommand.ExecuteNonQuery();
            }
        }
    }
}
