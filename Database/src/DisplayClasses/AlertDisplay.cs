/*
 * Builds a read-only row for an alert list from values supplied once in the constructor. It
 * formats those values into a two-line summary through Details and SetTimeLocal. GetHotLinkOptions
 * turns the stored tool, location, employee and status ids into the menu actions offered for the
 * row. Which actions appear depends on whether the row is the only one selected.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace Database.DisplayClasses
{
    public class AlertDisplay : IHotLinkListProvider {
        //everthing is read only
        private readonly DateTime mSetTime;
        private readonly int mToolId;
        private readonly int? mEmployeeId;
        private readonly bool mLocationIdIsNotDeviceLocation;

        /// <summary>
        /// The set time is stored exactly as given and converted only when read, so callers should
        /// pass the value in the form SetTimeLocal expects to convert.
        /// </summary>
        public AlertDisplay(int toolId, string partNumber, int statusId, string statusName, int deviceLocationId, string deviceName, int? employeeId, string employeeName, DateTime setTime, bool locationIdIsNotDeviceLocation) {
            mToolId = toolId;
            PartNumber = partNumber;
            StatusId = statusId;
            StatusName = statusName;
            DeviceLocationId = deviceLocationId;
            DeviceLocationName = deviceName;
            mEmployeeId = employeeId;
            EmployeeName = employeeName;
            mSetTime = setTime;
            mLocationIdIsNotDeviceLocation = locationIdIsNotDeviceLocation;
        }

        public string DeviceLocationName { get; }

        public string EmployeeName { get; }

        public string PartNumber { get; }

        public int StatusId { get; }

        public int DeviceLocationId { get; }

        /// <summary>
        /// Produces two lines, for example a status "Lost", part "A-1" at "Bay 2" set by "Sam"
        /// gives "Lost: A-1 (Bay 2)" then "Sam @ " followed by the local time. A null name renders
        /// as empty text.
        /// </summary>
        public string Details {
            get {
                return $"{StatusName}: {PartNumber} ({DeviceLocationName})\n" +
                       $"{EmployeeName} @ {SetTimeLocal}";
            }
        }

        /// <summary>
        /// DateTime.ToLocalTime leaves a Local value unchanged and treats an Unspecified value as
        /// UTC, so the stored kind decides the shown time.
        /// </summary>
        public DateTime SetTimeLocal => mSetTime.ToLocalTime();

        public string StatusName { get; }

        /// <summary>
        /// Edit options for the tool, its location and the employee are added only for a single
        /// selection. The employee option is skipped when no employee id was given. The
        /// clear-status, find, mapping, plot and history options for the tool are added in every
        /// case, in that order.
        /// </summary>
        public List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection) {
            var options = new List<HotLinkOption>();
            if (isSingleSelection) {
                options.Add(new HotLinkOption(HotLinkMenuGroupTypes.Edit, HotLinkObjectTypes.Tool, mToolId, -1));
                options.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.Edit, DeviceLocationId, DeviceLocationId));
                if (mEmployeeId != null) {
                    options.Add(new HotLinkOption(HotLinkMenuGroupTypes.Edit, HotLinkObjectTypes.Employee, mEmployeeId.Value, -1));
                }
            }
            options.Add(new ClearToolStatusHotLinkOption(mToolId, -1, StatusId));
            options.Add(new HotLinkOption(HotLinkMenuGroupTypes.Find, HotLinkObjectTypes.Tool, mToolId, -1));
            options.Add(new HotLinkOption(HotLinkMenuGroupTypes.Mapping, HotLinkObjectTypes.Tool, mToolId, -1));
            options.Add(new HotLinkOption(HotLinkMenuGroupTypes.Plot, HotLinkObjectTypes.Tool, mToolId, -1));
            options.Add(new HotLinkOption(HotLinkMenuGroupTypes.History, HotLinkObjectTypes.Tool, mToolId, -1));
            return options;
        }
    }
}
