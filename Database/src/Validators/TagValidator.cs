using System;
using System.Data.Common;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    /// <summary>
    /// Checks that a tag can be given to an item: a tag already stored counts as a collision when
    /// the caller's test says its owner is someone else.
    /// </summary>
    public static class TagValidator
    {
        /// <summary>
        /// An empty tag always passes. isCollision is asked only about a tag that is stored.
        /// </summary>
        public static bool ValidateTag(string tag, int itemId, DbConnection dbConnection, Func<WcfTag, bool> isCollision, out ValidationError error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(tag))
                return true;

            var existingTag = new TagDb(dbConnection).GetByTag(tag);
            if (existingTag == null || !isCollision(existingTag))
                return true;

            if (existingTag.ToolId != null)
                error = new ValidationError(itemId, TagCollisionTypes.Tool, existingTag.ToolId.Value, tag);
            else if (existingTag.LocationId != null)
                error = new ValidationError(itemId, TagCollisionTypes.Location, existingTag.LocationId.Value, tag);
            else if (existingTag.MasterToolID != null)
                error = new ValidationError(itemId, TagCollisionTypes.MasterTool, existingTag.MasterToolID.Value, tag);
            else
                error = new ValidationError(itemId, TagCollisionTypes.TrackingBag, existingTag.TrackingID ?? -1, tag);
            return false;
        }
    }
}
