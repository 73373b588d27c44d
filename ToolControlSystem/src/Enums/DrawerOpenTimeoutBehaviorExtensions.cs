/*
 * Zero seconds gives NoAction regardless of the lock flag; any other count, negative included,
 * gives LockAndLogUser if the flag is set, else OnlyLogUser.
 */
namespace ToolControlSystem.Enums
{
    public static class DrawerOpenTimeoutBehaviorExtensions
    {
        public static DrawerOpenTimeoutBehavior GetMode(this int drawerOpenTimeoutSeconds, bool lockAtDrawerOpenTimeout)
        {
            return drawerOpenTimeoutSeconds == 0 ? DrawerOpenTimeoutBehavior.NoAction :
                   lockAtDrawerOpenTimeout ? DrawerOpenTimeoutBehavior.LockAndLogUser :
                   DrawerOpenTimeoutBehavior.OnlyLogUser;
        }
    }
}
