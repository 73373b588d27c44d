/*
 * Stores a file transfer request, first expanding a log request into one request per matching log
 * file. ManageUpdate keeps the expanded list in ProcessedUpdates and adds each entry to the
 * database. LogChanges produces no event logs, and no previous state is kept.
 */
using Common;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.Update;
using ChangeLogging = Database.ChangeLogging;

namespace Database.UpdateManagers
{
    public class FileTransferRequestUpdater : IDbUpdateManager
    {
        private readonly WcfFileTransferRequest mUpdate;
        /// <summary>
        /// Null until ManageUpdate runs.
        /// </summary>
        public List<WcfFileTransferRequest> ProcessedUpdates { get; private set; }

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.FileTransferRequestDb;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public FileTransferRequestUpdater(WcfFileTransferRequest update)
        {
            mUpdate = update;
        }

        public string GetUpdateType()
        {
            return "FileTransferRequestUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return "(Empty)";
        }

        public List<WcfEventLog> LogChanges(ChangeLogging.LogInfo logInfo)
        {
            return new List<WcfEventLog>();
        }

        public List<ValidationError> Validate(ChangeLogging.LogInfo logInfo)
        {
            // The returned list is always empty, so any check has to act inside the request's own
            // Validate.
            mUpdate.Validate();
            return new List<ValidationError>(0);
        }

        public static List<WcfFileTransferRequest> ExpandFileTransferRequest(WcfFileTransferRequest request)
        {
            var requestList = new List<WcfFileTransferRequest>();
            if (request.Type == FileTypes.Log)
            {
                var logFiles = Log.GetRangeOfLogs(request.StartTime, request.EndTime);
                // A time range with no log files raises NoLogs instead of saving nothing.
                if (logFiles.Count == 0)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.NoLogs, ConditionLocations.ExpandFileTransferRequest, null), null);
                }
                for (int i = 0; i < logFiles.Count; i++)
                {
                    requestList.Add(new WcfFileTransferRequest
                    {
                        Type = FileTypes.Log,
                        FileName = logFiles[i].Name,
                        TypeIndex = logFiles.Count - i - 1,
                        StartTime = request.StartTime,
                        EndTime = request.EndTime,
                        SerialNumber = request.SerialNumber
                    });
                }
            }
            else
            {
                // Other file types pass through as the same single object.
                requestList.Add(request);
            }
            return requestList;
        }

        public void ManageUpdate(ChangeLogging.LogInfo logInfo)
        {
            ProcessedUpdates = ExpandFileTransferRequest(mUpdate);
            var fileTransferDb = new FileTransferRequestDb(logInfo.DbConnection);
            ProcessedUpdates.ForEach(pu => fileTransferDb.Add(pu));
        }
    }
}
