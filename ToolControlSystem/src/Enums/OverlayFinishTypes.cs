/*
 * Ways an overlay can end; the aliases collapse onto six values, so SessionEnd, Restock and
 * DeviceShutDown all equal HardCancel and cannot be told apart.
 */
namespace ToolControlSystem.Enums
{
    public enum OverlayFinishTypes
    {
        Continue,
        Accept,
        Decline,
        UserCancel,
        HardCancel,
        OverlayInactivityTimeout,

        FastFinish = Continue,
        Finished = Continue,
        None = Continue,
        Normal = Continue,
        Cancel = UserCancel,
        Canceled = UserCancel,
        DeviceShutDown = HardCancel,
        HardCanceled = HardCancel,
        OtherOverlay = HardCancel,
        Restock = HardCancel,
        SessionEnd = HardCancel,
        Timeout = OverlayInactivityTimeout
    }
}
