using System.Collections.Generic;
using System.Linq;
using Database.DisplayClasses;
using GuiShared.ViewModels;

namespace GuiShared.Device.Employees
{
    public partial class EmployeeAddAtDeviceVM
    {
        protected List<LocationTreeProfilePicker> mLocationProfilePickerList;

        private void ShowLocationSelect(List<LocationTreeProfilePicker> locations)
        {
            mLocationProfilePickerList = locations;
            Install();
        }

        /// <summary>
        /// Shows the locations to choose from, one button each; cancelling selects none. Devices
        /// with their own menus replace this.
        /// </summary>
        public virtual void Install()
        {
            new DialogMultiButtonVM(mDeviceInfo, "Select location:",
                mLocationProfilePickerList.Select(lp => new ScreenObjectSelectorDisplay(lp.DisplayName, () => OnLocationSelected(lp), mDeviceInfo)).ToList(),
                true, () => OnLocationSelected(null)).Launch();
        }
    }
}
