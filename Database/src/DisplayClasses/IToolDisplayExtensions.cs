/*
 * Case-insensitive substring filter over four text properties of an IToolDisplay. A blank or
 * whitespace search matches every tool, null properties count as empty, and a hit in any one
 * property is enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.DisplayClasses;

namespace Database.DisplayClasses
{
    public static class IToolDisplayExtensions
    {
        public static bool ContainsText(this IToolDisplay tool, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            var propertiesToCheck = new List<string>
            {
                tool.PrimaryGridData,
                tool.ToolDescriptionString,
                tool.IssuedToolDescriptionString,
                tool.LocationInfo
            };
            // OrdinalIgnoreCase compares without culture rules, so "drill" matches "Cordless DRILL
            // kit".
            return propertiesToCheck.Any(s => (s ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
