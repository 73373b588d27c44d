using Common;
using ToolControlSystem.LocalizedEnums;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Provides localized image storage options descriptions for <see cref="ImageStorageOptions"/>.
    /// </summary>
    class ImageStorageOptionsLocalizedEnumConverter : ResourceEnumConverter
    {
        /// <summary>
        /// Constructs an instance that uses <see cref="ImageStorageOptions"/>.
        /// </summary>
        public ImageStorageOptionsLocalizedEnumConverter()
            : base( typeof( ImageStorageOptions ), EnumStrings.ResourceManager )
        {
        }
    }
}
