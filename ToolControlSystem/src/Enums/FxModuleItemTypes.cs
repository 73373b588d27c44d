/*
 * Kinds of part in an Fx module layout, from drawers to frames.
 */
namespace ToolControlSystem.Enums
{
    public enum FxModuleItemTypes
    {
        BagTagDrawer,
        ChuteDropOffDoor,
        ChutePickupDoor,
        ControlModule,
        Door,
        Drawer,
        EmptySpace,
        Frame
    }
}
