/*
 * Presents one tool's maintenance record against its master maintenance rule and works out overdue
 * and pending states for cycles, issues, uses and due date. A handler on the record marks it
 * changed, recomputes the due date when the last-maintenance date changes, re-raises every alert
 * property, refreshes the condition view and then invokes MaintenanceChange. Restore swaps in a
 * fresh record and clears the changed flag, and Dispose detaches the handler. For a single
 * selection it also offers a jump hot link.
 */
using Common;
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    public class ToolMaintenanceDisplay : NotifyPropertyChangedBase, IHotLinkListProvider, IDisposable
    {
        #region MaintenanceAlerts

        /// <summary>
        /// Alerted when any overdue check is true. It is also alerted when the record has neither a
        /// last-maintenance date nor a due date while the master rule has overdue days set.
        /// </summary>
        public bool IsMaintenanceAlerted => !(ToolMaintenance.DateLastMaintenance.HasValue ||
                                                ToolMaintenance.DueDate.HasValue ||
                                                !MasterMaintenance.OverdueDays.HasValue) ||
                                            IsOverdueCycles || IsOverdueDueDate || IsOverdueIssues || IsOverdueUses;

        /// <summary>
        /// A warning is reported only when there is no alert, so at most one of the two is true.
        /// </summary>
        public bool IsMaintenanceWarned => !IsMaintenanceAlerted && (IsPendingCycles || IsPendingDueDate || IsPendingIssues || IsPendingUses);

        private bool mIsManagedOutOfBox;
        public bool IsManagedOutOfBox
        {
            get => mIsManagedOutOfBox;
            set
            {
                // Only a real change notifies and recomputes the condition view from the
                // out-of-box flag and the current alert and warning states.
                if (mIsManagedOutOfBox != value)
                {

                    mIsManagedOutOfBox = value;
                    OnPropertyChanged("IsManagedOutOfBox");
                    MaintenanceConditionViewCondition = ConditionViewHelper.UpdateConditionView(false,
                        IsManagedOutOfBox, false, false, IsMaintenanceAlerted, IsMaintenanceWarned, false,
                        false, false);
                }
            }
        }

        private ConditionViewTypes mMaintenanceConditionViewCondition;
        public ConditionViewTypes MaintenanceConditionViewCondition
        {
            get => mMaintenanceConditionViewCondition;
            private set
            {
                if (mMaintenanceConditionViewCondition != value)
                {
                    mMaintenanceConditionViewCondition = value;
                    OnPropertyChanged("MaintenanceConditionViewCondition");
                }
            }
        }

        [ExcludeFromMatchTest]
        public Action MaintenanceChange { get; set; }
        #endregion MaintenanceAlerts
        #region MaintenanceProperties
        private WcfToolMaintenance mToolMaintenance;
        public WcfToolMaintenance ToolMaintenance
        {
            get => mToolMaintenance;
            set
            {
                // Detaches the handler from the old record before attaching to the new one, so a
                // replaced record no longer drives this display. Assigning the same reference does
                // nothing.
                if (mToolMaintenance != value)
                {
                    // Remove the property change handler for the old value
                    if (mToolMaintenance != null)
                    {
                        RemovePropertyChangeHandler(mToolMaintenance);
                    }

                    mToolMaintenance = value;

                    if (mToolMaintenance != null)
                    {
                        // Add the property change handler for the new value
                        AddPropertyChangeHandler(mToolMaintenance,
                            (sender, e) =>
                            {
                                if (!IsChanged)
                                {
                                    IsChanged = true;
                                }
                                // Example: overdue days of 30 put the due date 30 days after the
                                // new last-maintenance date. If either value is null, the due date
                                // is left as it is.
                                if (e.PropertyName == nameof(ToolMaintenance.DateLastMaintenance) &&
                                    ToolMaintenance.DateLastMaintenance != null &&
                                    MasterMaintenance.OverdueDays != null)
                                {
                                    ToolMaintenance.DueDate = ToolMaintenance.DateLastMaintenance.Value.AddDays((double) MasterMaintenance.OverdueDays.Value);
                                }
                                OnPropertyChanged(nameof(ToolMaintenance));
                                AlertsNotify();
                                MaintenanceChange?.Invoke();
                            }
                        );
                    }

                    OnPropertyChanged(nameof(ToolMaintenance));
                }
            }
        }

        /// <summary>
        /// Set by the first property change on the record; only Restore clears it.
        /// </summary>
        public bool IsChanged { get; private set; }

        public WcfMasterMaintenance MasterMaintenance { get; }

        public string MaintenanceType { get; }
        public WcfMasterTool MasterTool { get; }

        public string ToDisplayString()
        {
            // A null due date leaves the text ending in "*Due: ".
            return MaintenanceType + @" *Due: " + ToolMaintenance.DueDate?.ToShortDateString();
        }
        #endregion MaintenanceProperties

        #region MaintenanceNotifyProperties

        /// <summary>
        /// Pending covers the warning band just below the overdue limit. With an overdue limit of
        /// 100 cycles and a warning of 10, cycles 90 to 99 are pending and 100 is overdue. Issues
        /// and uses follow the same rule.
        /// </summary>
        public bool IsPendingCycles => !IsOverdueCycles && ToolMaintenance.Cycles >= MasterMaintenance.OverdueMaintCycles - MasterMaintenance.WarningMaintCycles;
        /// <summary>
        /// Pending from WarningDays before the due date until the date becomes overdue. For
        /// example, a due date 10 days out with 3 warning days turns pending 7 days out.
        /// </summary>
        public bool IsPendingDueDate => !IsOverdueDueDate && MasterMaintenance.WarningDays != null && ToolMaintenance.DueDate != null && ToolMaintenance.DueDate.Value.AddDays(-(MasterMaintenance.WarningDays.Value)) <= DateTime.Now.Date;
        public bool IsPendingIssues => !IsOverdueIssues && ToolMaintenance.Issues >= MasterMaintenance.OverdueIssues - MasterMaintenance.WarningIssues;
        public bool IsPendingUses => !IsOverdueUses && ToolMaintenance.Uses >= MasterMaintenance.OverdueUses - MasterMaintenance.WarningUses;

        public bool IsOverdueCycles => ToolMaintenance.Cycles >= MasterMaintenance.OverdueMaintCycles;
        /// <summary>
        /// Overdue on or after the due date, compared by calendar day. A null due date is never
        /// overdue because the lifted comparison yields false.
        /// </summary>
        public bool IsOverdueDueDate => ToolMaintenance.DueDate <= DateTime.Now.Date;
        public bool IsOverdueIssues => ToolMaintenance.Issues >= MasterMaintenance.OverdueIssues;
        public bool IsOverdueUses => ToolMaintenance.Uses >= MasterMaintenance.OverdueUses;

        #endregion MaintenanceNotifyProperties

        public ToolMaintenanceDisplay(WcfToolMaintenance toolMaintenance, WcfMasterMaintenance masterMaintenance,
            WcfMaintenanceType maintenanceType, WcfMasterTool masterTool)
        {
            // The record is assigned first, which attaches its handler. The condition view is
            // computed last because the alert and warning checks read MasterMaintenance.
            ToolMaintenance = toolMaintenance;
            MasterMaintenance = masterMaintenance;
            MaintenanceType = maintenanceType?.CustomText.ToString();
            MasterTool = masterTool;
            MaintenanceConditionViewCondition =
                ConditionViewHelper.UpdateConditionView(false, IsManagedOutOfBox, false,
                    false, IsMaintenanceAlerted, IsMaintenanceWarned, false,
                    false, false);
        }

        /// <summary>
        /// Detaches the handler from the current record, so later record changes no longer mark
        /// this display changed or invoke MaintenanceChange.
        /// </summary>
        public void Dispose()
        {
            if (mToolMaintenance != null)
            {
                RemovePropertyChangeHandler(mToolMaintenance);
            }
        }

        public ToolMaintenanceDisplay(WcfToolMaintenanceDisplay toolMaintenanceDisplay,
            WcfMasterTool masterTool) :
            this(toolMaintenanceDisplay.ToolMaintenance, toolMaintenanceDisplay.MasterMaintenance,
                toolMaintenanceDisplay.Type, masterTool)
        {
        }

        #region ChangeTracking

        public void MaintenanceNow()
        {
            // Delegates to the record with the master rule. Any property changes it raises reach
            // this display through the attached handler.
            ToolMaintenance.MaintenanceNow(MasterMaintenance);
        }

        /// <summary>
        /// IsChanged and the notifications are reset even when the same record is passed, in which
        /// case the setter does nothing.
        /// </summary>
        public void Restore(WcfToolMaintenance toolMaintenance)
        {
            ToolMaintenance = toolMaintenance;
            IsChanged = false;
            AlertsNotify();
            MaintenanceChange?.Invoke();
        }

        /// <summary>
        /// None of the alert and warning properties store state, so each must be re-announced here
        /// before the condition view is recomputed from the new values.
        /// </summary>
        private void AlertsNotify()
        {
            OnPropertyChanged(nameof(IsMaintenanceAlerted));
            OnPropertyChanged(nameof(IsOverdueCycles));
            OnPropertyChanged(nameof(IsOverdueDueDate));
            OnPropertyChanged(nameof(IsOverdueIssues));
            OnPropertyChanged(nameof(IsOverdueUses));
            OnPropertyChanged(nameof(IsMaintenanceWarned));
            OnPropertyChanged(nameof(IsPendingCycles));
            OnPropertyChanged(nameof(IsPendingDueDate));
            OnPropertyChanged(nameof(IsPendingIssues));
            OnPropertyChanged(nameof(IsPendingUses));

            MaintenanceConditionViewCondition =
                ConditionViewHelper.UpdateConditionView(false, IsManagedOutOfBox, false,
                    false, IsMaintenanceAlerted, IsMaintenanceWarned,
                    false, false, false);
        }
        #endregion ChangeTracking

        #region HotLink
        /// <summary>
        /// Offers one jump link to the tool's maintenance, keyed by the master tool id with home
        /// location 1, and only for a single selection. Otherwise the list is empty.
        /// </summary>
        public System.Collections.Generic.List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection)
        {
            var list = new System.Collections.Generic.List<HotLinkOption>();
            if (isSingleSelection)
            {
                list.Add(new HotLinkOption(HotLinkMenuGroupTypes.JumpLink, HotLinkObjectTypes.ToolMaintenance,
                    MasterMaintenance.MasterToolId, 1));
            }

            return list;
        }
        #endregion HotLink
    }
}
