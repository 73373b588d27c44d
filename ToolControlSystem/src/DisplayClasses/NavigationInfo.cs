/*
 * Defines navigation targets and hot-link options. Each navigation-info class fixes a target type
 * in the base constructor and adds the extra keys that target needs. The option classes carry a
 * menu group, object type, id and home location, and GetSubId adds a second key per type. Each
 * class extends LogInfo with its own fields, and ReturnDistinct uses id, object type, sub id and
 * group to drop repeated options.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.DisplayClasses
{
    public class DashboardHotLinkNavigationInfo : HotLinkNavigationInfo
    {
        /// <summary>
        /// Always targets the dashboard tab; the flag records whether the edit is for the current
        /// employee.
        /// </summary>
        public DashboardHotLinkNavigationInfo(int id, string itemName, bool editingForCurrentEmployee) : base(id, HotLinkTargetTypes.DashboardTab, itemName)
        {
            EditingForCurrentEmployee = editingForCurrentEmployee;
        }

        public bool EditingForCurrentEmployee { get; }
    }

    public class EmployeeSignatureHotLinkNavigationInfo : HotLinkNavigationInfo
    {
        public EmployeeSignatureHotLinkNavigationInfo(int id, string itemName, int deviceId) :
            base(id, HotLinkTargetTypes.EmployeeSignature, itemName)
        {
            DeviceId = deviceId;
        }

        public int DeviceId { get; }
    }

    public class ForensicsHotLinkNavigationInfo : HotLinkNavigationInfo
    {
        public ForensicsHotLinkNavigationInfo(int id, EventLogDataTypes forensicsType, string itemName)
            : base(id, HotLinkTargetTypes.HistoryTabForensics, GetDisplayName(forensicsType, itemName))
        {
            ForensicsType = forensicsType;
        }

        private static string GetDisplayName(EventLogDataTypes forensicsType, string itemName)
        {
            var typeName = TypeDescriptor.GetConverter(typeof(EventLogDataTypes)).ConvertToString(null, CultureInfo.CurrentUICulture, forensicsType);
            return $"({typeName}) {itemName}";
        }

        /// <summary>
        /// Tool form: fixes the forensics type to Tools and adds location, drawer and device type.
        /// The other constructor leaves these at 0 and the enum's zero value.
        /// </summary>
        public ForensicsHotLinkNavigationInfo(int toolId, int locationId, int drawer, LocationTypes deviceLocationType,
            string itemName)
            : this(toolId, EventLogDataTypes.Tools, itemName)
        {
            LocationId = locationId;
            DeviceLocationType = deviceLocationType;
            Drawer = drawer;
        }

        public EventLogDataTypes ForensicsType { get; }
        public int LocationId { get; }
        public int Drawer { get; }
        public LocationTypes DeviceLocationType { get; }

        public override string LogInfo() =>
            $@"{base.LogInfo()} {nameof(ForensicsType)}: {ForensicsType} {nameof(LocationId)}: {LocationId}  {nameof(Drawer)}: {Drawer
            } {nameof(DeviceLocationType)}: {DeviceLocationType}";
    }

    public class HotLinkOption : BaseObjectTarget
    {
        public HotLinkMenuGroupTypes GroupMenuType { get; }
        public HotLinkObjectTypes ObjectType { get; }

        public HotLinkOption(HotLinkMenuGroupTypes groupType,
            HotLinkObjectTypes objectType, int id, int homeLocationId = -1)
            : base(id, homeLocationId)
        {
            GroupMenuType = groupType;
            ObjectType = objectType;
        }

        /// <summary>
        /// Overwrites the home location given to the constructor, which defaults to -1.
        /// </summary>
        public void SetHomeLocation(int homeLocationId)
        {
            HomeLocationId = homeLocationId;
        }

        /// <summary>
        /// Second key used by ReturnDistinct. It is -1 here and is overridden where the id alone
        /// cannot tell options apart.
        /// </summary>
        public virtual int GetSubId() => -1;

        public override string LogInfo() =>
            $@"{base.LogInfo()} {nameof(GroupMenuType)}:{GroupMenuType}; {nameof(ObjectType)}:{ObjectType};";
    }

    public class LocationHotLinkOption : HotLinkOption
    {
        public LocationHotLinkOption(HotLinkMenuGroupTypes groupType, int locationId, int homeLocationId)
            : base(groupType, HotLinkObjectTypes.Location, locationId, homeLocationId)
        {
        }

        public LocationTypes LocationType { get; set; }

        public override string LogInfo() =>
            $@"{base.LogInfo()} {nameof(LocationType)}:{LocationType};";
    }

    public class ClearToolStatusHotLinkOption : HotLinkOption
    {
        public ClearToolStatusHotLinkOption(int toolId, int homeLocationId, int statusId) : base(
            HotLinkMenuGroupTypes.ClearStatus, HotLinkObjectTypes.Tool, toolId, homeLocationId)
        {
            StatusId = statusId;
        }

        /// <summary>
        /// The base id doubles as the tool id, and the status id becomes the sub id.
        /// </summary>
        public int ToolId => Id;
        public int StatusId { get; }

        public override int GetSubId() => StatusId;

        public override string LogInfo() =>
            $@"{base.LogInfo()} {nameof(StatusId)}:{StatusId};";
    }

    public class EmployeeSignatureHotLinkOption : HotLinkOption
    {
        /// <summary>
        /// A missing session or device is stored as -1, and the source location doubles as the home
        /// location.
        /// </summary>
        public EmployeeSignatureHotLinkOption(HotLinkMenuGroupTypes groupType, int? sessionId,
            int locationSourceId, int? deviceId, int locationDestId) : base(groupType,
            HotLinkObjectTypes.EmployeeSignature, sessionId ?? -1, locationSourceId)
        {
            DeviceId = deviceId ?? -1;
            LocationDestId = locationDestId;
        }

        public int SessionId => Id;
        public int DeviceId { get; }
        public int LocationSourceId => HomeLocationId;
        public int LocationDestId { get; }

        public override int GetSubId() => DeviceId;

        public override string LogInfo() =>
            $@"{base.LogInfo()} {nameof(DeviceId)}:{DeviceId}; {nameof(LocationDestId)}:{LocationDestId};";
    }

    public static class HotLinkExtensions
    {
        /// <summary>
        /// Keeps the first option of each (Id, ObjectType, sub id, GroupMenuType) group, in the
        /// order the groups first appear. Home location is not part of the key, so options
        /// differing only there collapse into one. Example: clear-status options for tool 5 with
        /// statuses 2, 2 and 3 reduce to two.
        /// </summary>
        public static System.Collections.Generic.List<HotLinkOption> ReturnDistinct(this System.Collections.Generic.List<HotLinkOption> links)
        {
            return links
                .GroupBy(e => (e.Id, e.ObjectType, e.GetSubId(), e.GroupMenuType))
                .Select(g => g.First()).ToList();
        }
    }
}
