using System;
using System.Linq;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A deferred update which is applied once the source or destination tool control
    /// comes online and synchronizes with the master database.
    /// </summary>
    public class WcfPendingUpdate
    {
        /// <summary>
        /// For default instantiation.
        /// </summary>
        public WcfPendingUpdate()
        {
        }

        /// <summary>
        /// Constructor for a PendingUpdate that has only one target ID.
        /// </summary>
        /// <param name="type">Type of pending update</param>
        /// <param name="targetId">Database ID of the entity that is the subject of the pending update</param>
        /// <param name="updateTime">When the update is entered as pending</param>
        public WcfPendingUpdate(PendingUpdateTypes type, int targetId, DateTime updateTime)
        {
            // LocationId and SecondaryId keep their default of 0, and ToolId is set to 0 so it
            // reads as "no tool".
            UpdateType = type;
            UpdateId = targetId;
            TimeUpdated = updateTime;
            ToolId = 0;
        }

        /// <summary>
        /// Constructor for a pending update relevant to a Tool ID and a Location ID
        /// </summary>
        /// <param name="type">Update type</param>
        /// <param name="toolId">ToolID</param>
        /// <param name="locationId">LocationID</param>
        /// <param name="updateTime">When updated</param>
        /// <param name="updateId">ID of additional entity being updated, if applicable (e.g. notification id)</param>
        /// <param name="secondaryId">ID of additional entity being updated, if applicable (e.g. target profile or profile to location)</param>
        public WcfPendingUpdate(PendingUpdateTypes type, int toolId, int locationId, DateTime updateTime, int updateId = 0, int secondaryId = 0)
        {
            // updateId and secondaryId default to 0, which callers take to mean "not applicable".
            UpdateType = type;
            LocationId = locationId;
            TimeUpdated = updateTime;
            ToolId = toolId;
            UpdateId = updateId;
            SecondaryId = secondaryId;
        }

        /// <summary>
        /// Primary key for the PendingUpdates table.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The kind of entity that needs to be updated.
        /// </summary>
        public PendingUpdateTypes UpdateType { get; set; }

        /// <summary>
        /// ID of the affected entity.
        /// </summary>
        public int UpdateId { get; set; }

        /// <summary>
        /// Additional ID typically needed to complete the update; meaning depends on update type.
        /// </summary>
        public int SecondaryId { get; set; }

        /// <summary>
        /// ID of the Tool being deleted/modified; used to handle superfluous pending updates for the table.
        /// </summary>
        public int ToolId { get; set; }

        /// <summary>
        /// LocationId of the Tool that's being deleted/modified.
        /// </summary>
        public int LocationId { get; set; }

        /// <summary>
        /// The time of the update that's pending.
        /// </summary>
        public DateTime TimeUpdated { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // ID stays 0 until the row is stored, since no constructor sets it.
            var info = new StringBuilder();
            info.Append($"{nameof(ID)} = {ID}; ");
            info.Append($"{nameof(UpdateType)} = {UpdateType}; ");
            info.Append($"{nameof(UpdateId)} = {UpdateId}; ");
            info.Append($"{nameof(SecondaryId)} = {SecondaryId}; ");
            info.Append($"{nameof(ToolId)} = {ToolId}; ");
            info.Append($"{nameof(LocationId)} = {LocationId}; ");
            // TimeUpdated is written with the current culture's default format and without
            // converting the time zone.
            info.Append($"{nameof(TimeUpdated)} = {TimeUpdated};");
            return info.ToString();
        }
    }
}
