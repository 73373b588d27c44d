/*
 * Flags with no zero member, so an empty set has no name.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum ToolConfirmOptions
    {
        LockerHub_ReturnTagScan = 1,
        LockerHub_IssueTagScan = 2
    }
}
