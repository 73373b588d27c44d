/*
 * Customization kinds; Station is the only member and the default.
 */
namespace ToolControlSystem.Enums
{
    public enum CustomizationTypes
    {
        Station
    }
}
