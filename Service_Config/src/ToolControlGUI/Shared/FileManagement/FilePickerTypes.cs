/*
 * Picker kinds passed to FilePickerOverlayVM; only file selection exists.
 */
namespace ToolControlGUI.Shared.FileManagement
{
    public enum FilePickerTypes
    {
        FileSelect,
    }
}
