/*
 * Three login modes; the later names are aliases, so parsing Windows gives DomainBased, and Local,
 * None, OFF or ToolSystem give SelfContained.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum AuthenticationMode
    {
        SelfContained,
        DomainBased,
        CurrentWindowsUser,

        Local = SelfContained,
        None = SelfContained,
        OFF = SelfContained,
        ToolSystem = SelfContained,
        Windows = DomainBased
    }
}
