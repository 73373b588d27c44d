/*
 * Validates a local file server record before saving and collects all failures in one list rather
 * than stopping at the first. The extension method first calls a cleanup on the record's string
 * properties. It then checks that the path is present and, if it is, checks path length, notes
 * length, duplicate paths among stored servers and forbidden path characters.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;

namespace Database.Validators
{
    /// <summary>
    /// Checks a local file server's path and notes before saving.
    /// </summary>
    public static class WcfLocalFileServerValidator
    {
        /// <summary>
        /// The length checks use a strict greater-than, so a 255-character path passes and a
        /// 256-character one fails.
        /// </summary>
        public const int LOCALFILESERVER_SERVERPATH_MAX_LENGTH = 255;
        public const int LOCALFILESERVER_NOTES_MAX_LENGTH = 255;

        /// <summary>
        /// The connection is used only to load stored servers for the duplicate-path check.
        /// </summary>
        public static List<ToolControlSystem.ValidationError> Validate(this ToolControlSystem.Wcf.WcfLocalFileServer lfs, DbConnection dbConnection, bool isServiceDb)
        {
            // Runs before any check so that every rule judges the cleaned values.
            lfs.CleanUpStringProperties();

            List<ToolControlSystem.ValidationError> result = new List<ToolControlSystem.ValidationError>();

            // A null, empty or whitespace-only path gives one Missing error, and none of the
            // checks in the else branch run.
            if (string.IsNullOrWhiteSpace(lfs.ServerPath))
            {
                result.Add(new ToolControlSystem.ValidationError(lfs.Id,
                    ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                    ToolControlSystem.Enums.FieldTypes.FolderPath,
                    lfs.ServerPath));
            }
            else
            {
                // Notes are only checked when the path is present, so a missing path hides a notes
                // error.
                if (lfs.ServerPath?.Length > LOCALFILESERVER_SERVERPATH_MAX_LENGTH)
                {
                    // The detail text joins the localized "Max" label with the limit, giving for
                    // example "Max = 255".
                    result.Add(new ToolControlSystem.ValidationError(lfs.Id,
                        ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                        ToolControlSystem.Enums.FieldTypes.FolderPath,
                        lfs.ServerPath,
                        string.Format("{0} = {1}", ToolControlSystem.LocalizedText.GUIStrings.Max, LOCALFILESERVER_SERVERPATH_MAX_LENGTH)));
                }

                if (lfs.Notes?.Length > LOCALFILESERVER_NOTES_MAX_LENGTH)
                {
                    result.Add(new ToolControlSystem.ValidationError(lfs.Id,
                        ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                        ToolControlSystem.Enums.FieldTypes.Id,
                        lfs.Notes,
                        string.Format("{0}: {1} = {2}", ToolControlSystem.LocalizedText.GUIStrings.Notes, ToolControlSystem.LocalizedText.GUIStrings.Max, LOCALFILESERVER_NOTES_MAX_LENGTH)));
                }

                // Loads every server and compares paths in memory; the comparison is
                // case-sensitive and the server's own id is excluded.
                ToolControlSystem.Wcf.WcfLocalFileServer existingItem = new Database.Getters.WcfLocalFileServerGetter(dbConnection).GetAll().
                    FirstOrDefault(i => i.ServerPath == lfs.ServerPath && i.Id != lfs.Id);
                if (existingItem != null)
                {
                    // This error carries the conflicting server's id so the caller can tell which
                    // stored record already uses the path.
                    result.Add(new ToolControlSystem.ValidationError(lfs.Id, ToolControlSystem.Enums.FieldTypes.FolderPath, existingItem.Id, lfs.ServerPath));
                }

                // A path with characters no path may hold is invalid.
                if (lfs.ServerPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                {
                    result.Add(new ToolControlSystem.ValidationError(lfs.Id,
                        ToolControlSystem.Enums.ValidationErrorTypes.Invalid,
                        ToolControlSystem.Enums.FieldTypes.FolderPath,
                        lfs.ServerPath, "to do : validate path"));
                }
            }

            // An empty list means the record passed every check.
            return result;
        }
    }
}
