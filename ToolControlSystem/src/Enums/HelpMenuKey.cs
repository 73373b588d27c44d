/*
 * Help menu keys; Off and Unknown are aliases of None.
 */
namespace ToolControlSystem.Enums
{
    public enum HelpMenuKey
    {
        None,
        HowToTemplate,

        Off = None,
        Unknown = None
    }
}
