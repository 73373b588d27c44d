/*
 * Finds items in a sequence by numeric ID or by display name, returning the type's default when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlSystem.Interfaces
{
    public static class IScreenObjectExtensions
    {
        public static T GetById<T>(this IEnumerable<T> items, int id)
            where T : I_IdObject
        {
            // -1 IDs are used to represent blank objects
            if (id == -1)
                return default(T);

            // Returns the first match, so duplicate IDs yield the earliest item; an ID of -1 skips
            // the scan entirely.
            return items.FirstOrDefault(dt => dt.Id == id);
        }

        public static T GetByDisplayName<T>(this IEnumerable<T> items, string name)
            where T : IScreenObject
        {
            // Empty names are considered invalid
            if (string.IsNullOrWhiteSpace(name))
                return default(T);

            // The compare is ordinal and case-insensitive, and items with a null DisplayName never
            // match.
            return items.FirstOrDefault(dt => dt.DisplayName?.Equals(name, StringComparison.OrdinalIgnoreCase) ?? false);
        }
    }
}
