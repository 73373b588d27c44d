/*
 * Carries one target's dashboard counts (issued, alerts, users, devices, managed out of box) and a
 * managed-out flag. The base class gets the single target type with id as both object id and home
 * id, so the hot-link menu comes entirely from HotLinkListProviderBase.
 */
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;

namespace Database.DisplayClasses
{
    public class DashboardStatusDisplay : HotLinkListProviderBase
    {
        public DashboardStatusDisplay(int id, string name, int issued, int users, int alerts, bool deviceHasManagedOutStatus, int managedOutOfBoxCount, int deviceCount, HotLinkTargetTypes type) : base(type, id, name, id)
        {
            IssuedCount = issued;
            AlertCount = alerts;
            IssuedUsersCount = users;
            ManagedOutOfBoxCount = managedOutOfBoxCount;
            DeviceHasManagedOutStatus = deviceHasManagedOutStatus;
            IssuedFromDevicesCount = deviceCount;
        }

        public int IssuedCount { get; }
        public int AlertCount { get; }
        public int IssuedUsersCount { get; }
        public int IssuedFromDevicesCount { get; }
        public int ManagedOutOfBoxCount { get; }
        public bool DeviceHasManagedOutStatus { get; }
    }
}
