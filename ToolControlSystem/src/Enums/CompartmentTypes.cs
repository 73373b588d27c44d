/*
 * Compartment kinds, declared in the Wcf namespace; Undefined is the zero default.
 */
namespace ToolControlSystem.Wcf
{
    public enum CompartmentTypes
    {
        Undefined,
        CategoryFlexHub,
        FlexHub_DropOff,
        FlexHub_Inventory,
        IxmevanLarge,
        IxmevanMedium,
        RotaryTambour_Inventory,
        Tool
    }
}
