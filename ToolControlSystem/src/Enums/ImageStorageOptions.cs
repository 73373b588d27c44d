/*
 * Which camera images are stored: none, open only, close only, or all.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(ImageStorageOptionsLocalizedEnumConverter))]
    public enum ImageStorageOptions
    {
        None,
        OpenOnly,
        CloseOnly,
        AllCameraImages
    }
}
