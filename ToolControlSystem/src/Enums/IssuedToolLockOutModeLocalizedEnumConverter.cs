using Common;
using ToolControlSystem.LocalizedEnums;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Provides localized issued tool lock out modes for 
    /// <see cref="IssuedToolLockOutMode"/>.
    /// </summary>
    class IssuedToolLockOutModeLocalizedEnumConverter : ResourceEnumConverter
    {
        /// <summary>
        /// Constructs an instance that uses
        /// <see cref="IssuedToolLockOutMode"/>.
        /// </summary>
        public IssuedToolLockOutModeLocalizedEnumConverter() :
            base( typeof( IssuedToolLockOutMode ), EnumStrings.ResourceManager )
        {
        }
    }
}
