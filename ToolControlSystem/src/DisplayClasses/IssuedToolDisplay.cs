/*
 * Wraps an issued-tool record for display and adds employee, location and generic location on top
 * of it, plus optional overrides for issue time and work order, raising a change notification as
 * each is set. Update replaces all of them at once and clears the cached work-location text, which
 * is built on first read from location, generic and work order. The static formatters join the
 * non-blank parts with slashes, and IsNotUnique compares two wrapped records field by field to
 * spot duplicate normal issues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    public class IssuedToolDisplay : NotifyPropertyChangedBase
    {
        private WcfEmployee mEmployee;
        /// <summary>
        /// Null until an override is set; the getter then falls back to the wrapped record's issue
        /// time.
        /// </summary>
        private DateTime? mIssuedTime;
        private WcfLocation mLocation;
        private WcfLocationGeneric mLocationGeneric;
        private string mWorkOrder;
        /// <summary>
        /// Cache for WorkLocationInfoString: null means not yet built, and an empty string means
        /// built but with nothing to show.
        /// </summary>
        private string mWorkLocationInfoString;

        public WcfIssuedTool IssuedTool { get; }

        /// <summary>
        /// Each private setter raises its own notification. The final assignment clears the cached
        /// text so it is rebuilt from the new location and work order.
        /// </summary>
        public void Update(WcfEmployee newEmp, DateTime newIssuedTime, WcfLocation newLocation,
            WcfLocationGeneric newLocationGeneric, string newWorkOrder)
        {
            Employee = newEmp;
            IssuedTime = newIssuedTime;
            Location = newLocation;
            LocationGeneric = newLocationGeneric;
            WorkOrder = newWorkOrder;
            WorkLocationInfoString = null;
        }

        public WcfEmployee Employee
        {
            get => mEmployee;
            private set
            {
                mEmployee = value;
                OnPropertyChanged(nameof(Employee));
            }
        }

        public DateTime IssuedTime
        {
            get => mIssuedTime ?? IssuedTool.IssuedTime;
            set
            {
                mIssuedTime = value;
                OnPropertyChanged(nameof(IssuedTime));
            }
        }

        public WcfLocation Location
        {
            get => mLocation;
            private set
            {
                mLocation = value;
                OnPropertyChanged(nameof(Location));
            }
        }

        public WcfLocationGeneric LocationGeneric
        {
            get => mLocationGeneric;
            private set
            {
                mLocationGeneric = value;
                OnPropertyChanged(nameof(LocationGeneric));
            }
        }

        public string WorkOrder
        {
            // A null override, including one passed to Update, shows the record's own work order
            // instead.
            get => mWorkOrder ?? IssuedTool.WorkOrder;
            private set
            {
                mWorkOrder = value;
                OnPropertyChanged(nameof(WorkOrder));
            }
        }

        public string WorkLocationInfoString
        {
            get
            {
                // Built on the first read after construction or a reset. Setting Location,
                // LocationGeneric or WorkOrder does not clear this cache by itself, which is why
                // Update clears it explicitly.
                if (mWorkLocationInfoString == null)
                {
                    mWorkLocationInfoString = FormatWorkLocationInfoString(Location, LocationGeneric, WorkOrder);
                }

                // An empty result stays cached so it is not rebuilt on every read, but callers see
                // it as null.
                return mWorkLocationInfoString == string.Empty ? null : mWorkLocationInfoString;
            }
            set
            {
                // Any assignment resets the cached text so it is rebuilt on the next read
                mWorkLocationInfoString = null;
                OnPropertyChanged(nameof(WorkLocationInfoString));
            }
        }

        public static string FormatWorkLocationInfoString(WcfLocation location, WcfLocationGeneric generic,
            string workOrder)
        {
            return FormatWorkLocationInfoString(location?.DisplayName, generic?.DisplayName, workOrder);
        }

        /// <summary>
        /// Example: "Bay 3", null and "WO-7" give "Bay 3/WO-7". If all three are null or
        /// whitespace, the result is an empty string.
        /// </summary>
        public static string FormatWorkLocationInfoString(string workLocationName, string genericName,
            string workOrder)
        {
            var parts = new List<string> { workLocationName, genericName, workOrder };
            return string.Join("/", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        public IssuedToolDisplay(WcfIssuedTool issuedTool, WcfEmployee employee, WcfLocation location = null,
            WcfLocationGeneric locationGeneric = null)
        {
            IssuedTool = issuedTool;
            Employee = employee;
            Location = location;
            LocationGeneric = locationGeneric;
        }

        /// <summary>
        /// The incoming sub-location becomes the generic location.
        /// </summary>
        public IssuedToolDisplay(WcfIssuedToolDisplay issuedToolDisplay)
            : this(issuedToolDisplay.IssuedTool, issuedToolDisplay.Employee, issuedToolDisplay.Location,
                issuedToolDisplay.SubLocation)
        {
        }

        /// <summary>
        /// True only when both records use the Normal issue behavior and share employee, location,
        /// generic, work order and issue time. It reads the wrapped records, so overrides set
        /// through Update or the IssuedTime setter take no part. Work orders compare ordinally, and
        /// two nulls count as equal.
        /// </summary>
        public bool IsNotUnique(IssuedToolDisplay issuedTool)
        {
            var other = issuedTool.IssuedTool;
            return IssuedTool.IssueBehavior == IssueBehaviorTypes.Normal &&
                   other.IssueBehavior == IssueBehaviorTypes.Normal &&
                   IssuedTool.EmployeeId == other.EmployeeId &&
                   IssuedTool.LocationId == other.LocationId &&
                   IssuedTool.GenericId == other.GenericId &&
                   string.Equals(IssuedTool.WorkOrder, other.WorkOrder) &&
                   IssuedTool.IssuedTime == other.IssuedTime;
        }
    }
}
