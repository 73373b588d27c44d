/*
 * Credential kinds; no member is zero, and the upper-case names are aliases.
 */
namespace ToolControlSystem.Enums
{
    public enum AuthenticationCredentialTypes
    {
        Badge = 1,
        UserNamePassword = 2,

        BADGE = Badge,
        USER_LOGIN_CREDENTIALS = UserNamePassword
    }
}
