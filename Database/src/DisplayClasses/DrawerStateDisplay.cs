/*
 * Holds one drawer's display state, keyed by a fixed Id, with settable flags covering scan,
 * training, open state and tool status for both the drawer and the current employee. Only
 * EmployeeIsValid raises PropertyChanged itself, and only when its value actually changes. The
 * other setters stay silent, so callers set them and then call Refresh.
 */
using Common;
using ToolControlSystem.Wcf;

namespace Database.DisplayClasses
{
    public class DrawerStateDisplay : NotifyPropertyChangedBase
    {
        public DrawerStateDisplay(int id, int height)
        {
            Id = id;
            Height = height;
        }

        public int Id { get; }

        public int Height { get; set; }
        public bool IsTrained { get; set; }
        public bool IsOpen { get; set; }
        /// <summary>
        /// Starts true, so a new drawer is not flagged by its scan alone. IsTrained still starts
        /// false, so GeneratesBadDrawerStateStatus is true until training is set.
        /// </summary>
        public bool IsGoodScan { get; set; } = true;
        public WcfEventLog PendingIncompleteScanEventLog { get; set; }
        public bool HasAlertedTool { get; set; }
        public bool HasIssuedTools { get; set; }
        public bool HasIssuedToolsManagedOutOfBox { get; set; }
        public bool HasNeedsVerifyOrConfirmTools { get; set; }
        public bool HasPendingVerifyOrConfirm { get; set; } = false;
        private bool mEmployeeIsValid;
        public bool EmployeeIsValid
        {
            get => mEmployeeIsValid;
            set
            {
                if (mEmployeeIsValid != value)
                {
                    mEmployeeIsValid = value;
                    OnPropertyChanged(nameof(EmployeeIsValid));
                }
            }
        }

        public bool EmployeeHasAlertedTool { get; set; }
        public bool EmployeeHasIssuedTools { get; set; }
        public bool EmployeeHasIssuedToolsManagedOutOfBox { get; set; }
        public bool EmployeeHasNeedsVerifyOrConfirmTools { get; set; }
        /// <summary>
        /// This property is never assigned and reads false. Refresh raises PropertyChanged under
        /// its name so that bindings on it re-evaluate after the silent setters have changed.
        /// </summary>
        public bool RefreshMonitor { get; }

        /// <summary>
        /// True if either the scan is bad or the drawer is untrained. For example, IsGoodScan true
        /// with IsTrained false gives true; only both true gives false.
        /// </summary>
        public bool GeneratesBadDrawerStateStatus => !IsGoodScan || !IsTrained;

        public void Refresh()
        {
            OnPropertyChanged(nameof(RefreshMonitor));
        }
    }
}
