/*
 * On-screen keyboard layouts; English is an alias of FullKeyboard.
 */
namespace ToolControlSystem.Enums
{
    public enum TouchScreenKeyboardKeySets
    {
        FullKeyboard,
        TenKey,
        SerialNumberEntry,

        English = FullKeyboard
    }
}
