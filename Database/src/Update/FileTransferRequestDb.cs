/*
 * Stores pending file transfer requests in the FileTransferRequests table and hands them out one
 * at a time per device serial number. Add inserts a row and keeps the key the database assigns.
 * GetTopPriority reads the lowest-ID row for a device, and Delete removes a row by that key. A
 * caller can therefore read the next request, carry it out, then delete it before reading again,
 * with every call running on the one connection given at construction.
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
    /// FileTransferRequests: files waiting to go between the service and a device, oldest first.
    /// </summary>
    public class FileTransferRequestDb : IDbUpdater<WcfFileTransferRequest>, IDbDeleteById
    {
        private readonly DbConnection mDbConnection;

        public FileTransferRequestDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Queues the request; its new ID is written back to it.
        /// </summary>
        public void Add(WcfFileTransferRequest item)
        {
            // The identity flag is true and the key argument is 0, so the key comes from the
            // database and Insert's return value overwrites any ID the caller had set.
            item.ID = Insert(mDbConnection, "FileTransferRequests", true, "ID", 0,
                ("Type", SqlDbType.Int, (int)item.Type), ("TypeIndex", SqlDbType.Int, item.TypeIndex), ("SerialNumber", SqlDbType.NVarChar, item.SerialNumber),
                ("DownloadFromService", SqlDbType.Bit, item.DownloadFromService), ("FileName", SqlDbType.NVarChar, item.FileName),
                ("TimeStampTicks", SqlDbType.BigInt, item.TimeStampTicks), ("StartTime", SqlDbType.DateTime, item.StartTime),
                ("EndTime", SqlDbType.DateTime, item.EndTime), ("StreamToken", SqlDbType.NVarChar, item.StreamToken));
        }

        public void Delete(int id)
        {
            DbCommandHelper.Delete(mDbConnection, "FileTransferRequests", "ID", id);
        }

        /// <summary>
        /// The oldest request for the device, or null.
        /// </summary>
        public WcfFileTransferRequest GetTopPriority(string serialNumber)
        {
            // SelectTop with "1" limits the query to one row, and ORDER BY ID makes it the lowest
            // key for that serial number. The two time columns come back null when empty, and
            // FirstOrDefault gives null when the device has no rows.
            return Read(mDbConnection, DalFactory.SelectTop(@"ID, Type, TypeIndex, SerialNumber, DownloadFromService, FileName, TimeStampTicks, StartTime, EndTime, StreamToken
FROM FileTransferRequests WHERE SerialNumber = @serialNumber ORDER BY ID", "1"),
                r => new WcfFileTransferRequest
                {
                    ID = Convert.ToInt32(r["ID"]),
                    Type = (FileTypes)Convert.ToInt32(r["Type"]),
                    TypeIndex = Convert.ToInt32(r["TypeIndex"]),
                    SerialNumber = DbCommandHelper.String(r, "SerialNumber"),
                    DownloadFromService = Convert.ToBoolean(r["DownloadFromService"]),
                    FileName = DbCommandHelper.String(r, "FileName"),
                    TimeStampTicks = Convert.ToInt64(r["TimeStampTicks"]),
                    StartTime = NullableDateTime(r, "StartTime"),
                    EndTime = NullableDateTime(r, "EndTime"),
                    StreamToken = DbCommandHelper.String(r, "StreamToken")
                },
                Param("@serialNumber", SqlDbType.NVarChar, serialNumber)).FirstOrDefault();
        }
    }
}
