/*
 * Stores employee-owned tools in PersonalTools with a database-generated ID, and reads one back
 * together with its owner's display name. Values gives the column list that Add and Update share.
 * GetById reverses the cast Values applies to StatusFlags, so every flag bit survives the round
 * trip.
 */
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
    /// PersonalTools: tools that belong to an employee rather than the company.
    /// </summary>
    public class PersonalToolsDb : IDbUpdaterFull<WcfPersonalTool>, IDbDelete<WcfPersonalTool>
    {
        private readonly DbConnection mDbConnection;

        public PersonalToolsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfPersonalTool item)
        {
            // StatusFlags goes into a BigInt column, so the unsigned flags are cast to long
            // unchecked: 0x8000000000000000 is stored as -9223372036854775808 and GetById casts it
            // back to the same ulong.
            return new (string, SqlDbType, object)[]
            {
                ("OwnerID", SqlDbType.Int, item.OwnerId),
                ("PartNumber", SqlDbType.NVarChar, item.PartNumber),
                ("Description", SqlDbType.NVarChar, item.Description),
                ("Notes", SqlDbType.NVarChar, item.Notes),
                ("StatusFlags", SqlDbType.BigInt, unchecked((long)item.StatusFlags))
            };
        }

        /// <summary>
        /// The database makes the Id, which is written back to the tool.
        /// </summary>
        public void Add(WcfPersonalTool item)
        {
            item.Id = Insert(mDbConnection, "PersonalTools", true, "ID", item.Id, Values(item));
        }

        public void Update(WcfPersonalTool item)
        {
            DbCommandHelper.Update(mDbConnection, "PersonalTools", ("ID", SqlDbType.Int, item.Id), Values(item));
        }

        public void Delete(WcfPersonalTool item)
        {
            // Deletes by Id alone; the item's other fields are not used.
            DbCommandHelper.Delete(mDbConnection, "PersonalTools", "ID", item.Id);
        }

        public WcfPersonalTool GetById(int id)
        {
            // The left join still finds a tool whose OwnerID matches no employee; when no tool has
            // the id, FirstOrDefault gives null.
            return Read(mDbConnection, @"SELECT pt.ID, pt.OwnerID, pt.PartNumber, pt.Description, pt.Notes, pt.StatusFlags, e.DisplayName
FROM PersonalTools pt LEFT JOIN Employees e ON e.ID = pt.OwnerID WHERE pt.ID = @id",
                r => new WcfPersonalTool
                {
                    Id = Convert.ToInt32(r["ID"]),
                    OwnerId = Convert.ToInt32(r["OwnerID"]),
                    PartNumber = DbCommandHelper.String(r, "PartNumber"),
                    Description = DbCommandHelper.String(r, "Description"),
                    Notes = DbCommandHelper.String(r, "Notes"),
                    StatusFlags = unchecked((ulong)Convert.ToInt64(r["StatusFlags"])),
                    OwnerDisplayName = DbCommandHelper.String(r, "DisplayName")
                },
                Param("@id", SqlDbType.Int, id)).FirstOrDefault();
        }
    }
}
