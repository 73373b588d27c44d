/*
 * Tool and device statuses, shown through LocalizedEnumConverter and numbered by position from
 * zero, so inserting a member shifts every later value; ToolStatusesExtensions groups some of them
 * into kit, pocket, process and connection sets.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum ToolStatuses
    {
        Battery_Critical,
        Battery_PowerFault,
        BatteryLow,
        CommunicationError,
        ComParamMisMatch,
        Confirmed,
        DroppedOff,
        InTransit,
        KeylessEntry,
        MaintenanceOverdue,
        MaintenanceWarningDue,
        MissingDevice,
        MissingHomeLock,
        NoServiceConnection,
        NotIssued,
        NotReceived,
        NotReturned,
        OutForMaintenance,
        OutForReplaceOrRepair,
        ParentTemplateMismatch,
        PastDue,
        RemoteServiceRequested,
        RepairRequested,
        ReplacementRequested,
        RestockBagTagDrawer,
        Text,
        ToolBelowMinKitQtyAvailable,
        ToolOrChildIssued,
        ToolQuantityLow,
        UnlockedWithKey,
        WaitingForCourier,
        WaitingForEmployee,
        WaitingToBeReceived,
        WrongTool,
        Lost,

        /// <summary>
        /// Locked is an alias of MissingDevice, the value StatusId.Offline also uses, so all three
        /// name one status.
        /// </summary>
        Locked = MissingDevice
    }
}
