/*
 * Flags for what an audit confirms; Drawer | Tool gives 3, and None is zero.
 */
using System;
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [Flags]
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum AuditConfirmationTypes
    {
        None = 0,
        Drawer = 1,
        Tool = 2,
        LockerHubGroupedConfirm = 4
    }
}
