using System;

using Common;
using ToolControlSystem.LocalizedEnums;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// This class provides an easy way to create localized enum converters.
    /// </summary>
    public class LocalizedEnumConverter : ResourceEnumConverter
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        /// <param name="type"><see cref="Type"/> of enum.</param>
        public LocalizedEnumConverter( Type type )
            : base( type, EnumStrings.ResourceManager )
        {
        }
    }
}
