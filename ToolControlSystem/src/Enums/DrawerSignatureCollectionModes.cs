/*
 * Declares three signature collection modes, tagged with an attribute naming the EnumStrings
 * resource class and a converter. The converter's constructor passes this enum type and that
 * class's ResourceManager to ResourceEnumConverter.
 */
using Common;

namespace ToolControlSystem.Enums
{
    [Localized(typeof(LocalizedEnums.EnumStrings), typeof(DrawerSignatureCollectionModesLocalizedEnumConverter))]
    public enum DrawerSignatureCollectionModes
    {
        AllUnlockedTools,
        AllLockedTools,
        None,
    }

    internal class DrawerSignatureCollectionModesLocalizedEnumConverter : ResourceEnumConverter
    {
        public DrawerSignatureCollectionModesLocalizedEnumConverter()
            : base(typeof(DrawerSignatureCollectionModes), LocalizedEnums.EnumStrings.ResourceManager)
        {
        }
    }
}
