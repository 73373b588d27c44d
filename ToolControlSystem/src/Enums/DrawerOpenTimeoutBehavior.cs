/*
 * Timeout actions; None and AudioWarning are aliases of NoAction (0) and OnlyLogUser (1).
 */
namespace ToolControlSystem.Enums
{
    public enum DrawerOpenTimeoutBehavior
    {
        NoAction,
        LockAndLogUser = 2,
        OnlyLogUser = 1,
        None = NoAction,
        AudioWarning = OnlyLogUser,
    }
}
