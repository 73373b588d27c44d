/*
 * Holds one issued tool's dashboard data, fixed at construction, and turns it into a details
 * string and a hot-link menu list. The constructor copies the ids into private fields and the
 * names into get-only properties. Details combines those names with a location string from
 * IssuedToolDisplay.FormatWorkLocationInfoString and the issue time. GetHotLinkOptions uses only
 * the ids.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

namespace Database.DisplayClasses
{
    public class DashboardIssuedToolDisplay : IHotLinkListProvider
    {
        private readonly string mWorkLocationName;
        private readonly string mGenericLocationName;
        private readonly DateTime mIssuedTime;
        private readonly int mLocationId;
        private readonly int mWorkLocationId;
        private readonly int mToolId;
        private readonly int mEmployeeId;
        private readonly string mWorkOrder;

        public DashboardIssuedToolDisplay(int toolId, string partNumber, int deviceLocationId, string deviceName, int employeeId, string employeeName, int workLocationId, string workLocationName, string genericLocationName, string workOrder, DateTime issuedTime)
        {
            mToolId = toolId;
            PartNumber = partNumber;
            mLocationId = deviceLocationId;
            DeviceLocationName = deviceName;
            mEmployeeId = employeeId;
            EmployeeName = employeeName;
            mWorkLocationId = workLocationId;
            mWorkLocationName = workLocationName;
            mGenericLocationName = genericLocationName;
            mWorkOrder = workOrder;
            mIssuedTime = issuedTime;
        }

        /// <summary>
        /// Builds three lines separated by \n: the part number with the device location, then the
        /// issued work-location text, then the employee and the issue time. ToLocalTime reads
        /// mIssuedTime as UTC unless its Kind is already Local.
        /// </summary>
        public string Details => $"{PartNumber} ({DeviceLocationName})\n" +
                                 $"{GUIStrings.Issued}: {IssuedToolDisplay.FormatWorkLocationInfoString(mWorkLocationName, mGenericLocationName, mWorkOrder)}\n" +
                                 $"{EmployeeName} @ {mIssuedTime.ToLocalTime()}";

        public string DeviceLocationName { get; }

        public string EmployeeName { get; }

        public string PartNumber { get; }

        /// <summary>
        /// A single selection first gets four SystemGroup entries: tool, device location, work
        /// location and employee. The four tool action groups (Transfer, Maintenance, Calibration,
        /// Verification) are added on every call, so a multi-selection gets only those four.
        /// </summary>
        public List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection)
        {
            var hotLinkOptions = new List<HotLinkOption>();

            if (isSingleSelection)
            {
                hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Tool, mToolId));
                // LocationHotLinkOption receives the location id twice. The same pattern is used
                // for the work location on the next line.
                hotLinkOptions.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, mLocationId, mLocationId));
                hotLinkOptions.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, mWorkLocationId, mWorkLocationId));
                hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.SystemGroup, HotLinkObjectTypes.Employee, mEmployeeId, mLocationId)); //Action menu is targeting device NOW, not at time of transfer for these.
            }

            hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Transfer, HotLinkObjectTypes.Tool, mToolId));
            hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Maintenance, HotLinkObjectTypes.Tool, mToolId));
            hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Calibration, HotLinkObjectTypes.Tool, mToolId));
            hotLinkOptions.Add(new HotLinkOption(HotLinkMenuGroupTypes.Verification, HotLinkObjectTypes.Tool, mToolId));

            return hotLinkOptions;
        }
    }
}
