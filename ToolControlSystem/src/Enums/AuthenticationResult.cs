/*
 * Outcomes of an authentication attempt; Success is zero and so the default.
 */
namespace ToolControlSystem.Enums
{
    public enum AuthenticationResult
    {
        Success,
        BlankPassword,
        ForcePasswordChange,
        InDefaultRoleProgramDefined,
        TheSamePasswordAsPrevious,
        UnknownError
    }
}
