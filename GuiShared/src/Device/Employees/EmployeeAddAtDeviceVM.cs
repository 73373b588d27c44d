/*
 * Walks a device user through adding a new employee or editing an existing one after a badge scan,
 * using a chain of overlays in which each callback launches the next step. The order is a
 * permission check, the badge scan, an employee lookup, a confirmation dialog, a location choice,
 * a profile choice, names (new employees only) and then a background save. The steps share state
 * through the protected fields: the scan sets the update target and the new-or-edit flag, and
 * later steps add the selected location and profile. Each step runs inside an exception display
 * handler with a cancel action, so a failure or a null reply ends the flow.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Database;
using Database.Constants;
using Database.DisplayClasses;
using Database.Update;
using GuiShared.FileManagement;
using GuiShared.GuiUpdaters;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.Device.Employees
{
    public partial class EmployeeAddAtDeviceVM : AbstractStandardDeviceOverlayBaseVM
    {
        protected LocationTreeProfilePicker mSelectedLocationTree;
        protected NameId mSelectedProfile;
        /// <summary>
        /// Built in OnUserBadgeScan and changed by every later step; SaveEmployee sends this
        /// object. It holds either a new employee with Id -1 or the update fetched for the scanned
        /// badge.
        /// </summary>
        protected WcfEmployeeUpdate mEmployeeUpdateTarget;

        protected IDeviceInfoBase mDeviceInfo;
        /// <summary>
        /// Chooses between two sets of branches: name prompts versus direct save, a single
        /// replacement profile relation versus editing the existing relations, and whether the -1
        /// profile is offered.
        /// </summary>
        protected bool mIsAddingNewEmployee;

        /// <summary>
        /// May be null; it is only invoked after base.OnFinished has run.
        /// </summary>
        private readonly Action mCallback;

        public EmployeeAddAtDeviceVM(IDeviceInfoBase deviceInfo, Action callback)
			: base("*New Employee", deviceInfo)
        {
            mDeviceInfo = deviceInfo;
            mCallback = callback;
        }

        protected override void OnFinished()
        {
            base.OnFinished();
            if (mCallback != null)
                mCallback();
        }

        public override void Activate()
        {
            // The device user must hold GrantProfiles at the device's own location. Without it,
            // the flow stops before any badge is scanned.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_10,Info, delegate
            {
                using (DbConnection conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
                {
                    conn.Open();
                    if (!new LocationTreeDb(conn).PermissionCheck(mDeviceInfo.CurrentEmployee.Id, mDeviceInfo.EventInfo.DeviceLocationId, Permissions.GrantProfiles))
                    {
                        new MessageOverlayVM("You don't have permission to grant profiles to access this device", mDeviceInfo, CancelCommandExecute).Launch();
                        return;
                    }
                }

                // The scan overlay passes the scanned string to OnUserBadgeScan. An empty or null
                // string there cancels the flow.
                new DeviceBadgeScanRequestVM(BadgeScanPrompt, OnUserBadgeScan, mDeviceInfo, 10000, true).Launch();
            }, CancelCommandExecute);
        }

		/// <summary>
		/// Derived classes can override these prompt texts and the default values that pre-fill the
		/// name keyboards.
		/// </summary>
		protected virtual string BadgeScanPrompt => GUIStrings.ScanNewBadge;

		protected virtual string LastNameDefault { get { return ""; } }

        protected virtual string FirstNameDefault { get { return ""; } }

        protected virtual string LastNameUserPrompt => "Enter last name:";

        protected virtual string FirstNameUserPrompt => "Enter first name:";

        private void OnUserBadgeScan(string badgeScan)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_11, Info, delegate
            {
                if (string.IsNullOrEmpty(badgeScan))
                {
                    CancelCommand.Execute(null);
                    return;
                }

                DbSyncer syncer = new DbSyncer(mDeviceInfo);
                WcfEmployeeUpdate existingEmployeeUpdate = syncer.GetEmployeeUpdateFromBadge(badgeScan); // If an exception occurs, service cannot be contacted

                if (existingEmployeeUpdate == null) //Actually adding a new employee
                {
                    // Check whether the current user has permissions to add a new (Badge Holder, Badge) to this parent location 
					// but not a Toolcrib Kiosk since badge would be added to the parent office
                    using (DbConnection conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
                    {
                        conn.Open();
                        // The EmployeeAddAtDeviceVM check against the parent location is skipped
                        // when the device location type is a valid general home location.
                        if (!mDeviceInfo.DeviceLocation.LocationType.IsValidGeneralHomeLocation() &&
                            !new LocationTreeDb(conn).PermissionCheck(mDeviceInfo.CurrentEmployee.Id, mDeviceInfo.EventInfo.DeviceParentLocationId, Permissions.EmployeeAddRemove))
                        {
                            new MessageOverlayVM("You don't have permission to add a new user",
                                mDeviceInfo, CancelCommandExecute).Launch();
                                return;
                        }
                    }
                    mIsAddingNewEmployee = true;
                    mEmployeeUpdateTarget = new WcfEmployeeUpdate { Employee = new WcfEmployee { Id = -1, Badge = badgeScan } }; // -1 signals a new employee
                }   
                else //Editing existing employee
                {
                    mIsAddingNewEmployee = false;
                    mEmployeeUpdateTarget = existingEmployeeUpdate;
                }

                // Answering yes moves on to PromptForLocation. Any other answer cancels, so
                // nothing has been saved when the user declines.
                new DialogOverlayVM((mIsAddingNewEmployee ? "Add new employee?" : "Edit " + mEmployeeUpdateTarget.Employee.DisplayName + "?"),
                    mDeviceInfo, r =>
                {
                    if (r)
                    {
                        PromptForLocation();
                    }
                    else
                        CancelCommandExecute();
                }, yesText: GUIStrings.Yes, noText: GUIStrings.Cancel).Launch();
            }, CancelCommandExecute);
        }

        private void PromptForLocation()
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_12, Info, delegate
            {
                List<LocationTreeProfilePicker> locations = BuildSelectableProfileList(mDeviceInfo.DeviceLocation.Id, mIsAddingNewEmployee);

                // An empty list means no location on the walk upward passed the profile and
                // permission checks.
                if (locations.Count == 0)
                    new MessageOverlayVM("You don't have permission to grant profiles to access this device",
                        mDeviceInfo, CancelCommandExecute).Launch();
                else
                    ShowLocationSelect(locations);
            }, CancelCommandExecute);
        }

        /// <summary>
        /// Builds list of locations that can be displayed in the selection options
        /// </summary>
        /// <param name="leafStartId">Initial location id (i.e. Location where tool was scanned, or parent of location)</param>
        /// <param name="isNewEmployee"></param>
        /// <returns></returns>
        private List<LocationTreeProfilePicker> BuildSelectableProfileList(int leafStartId, bool isNewEmployee)
        {
            // Starts at the leaf and walks up through ParentId. Example: leaf 7 with parent 4 and
            // grandparent 1 collects 7, 4, 1. The walk stops at the first node that has no
            // grantable profile with a positive Id, fails a permission check, or is its own
            // parent.
            List<LocationTreeProfilePicker> selectableProfileLocations = new List<LocationTreeProfilePicker>();
            List<LocationTreeProfilePicker> locationProfilePickerList;
            LocationTreeDb updateLocationTreeDb;

            using (DbConnection conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();

                // The picker list is built for the target employee as seen by the current
                // employee. A new employee passes Id -1 here.
                locationProfilePickerList =
                    new EmployeeLocationProfilesDb(conn).GetLocationsTreeProfilePickerForEmployee(
                        mEmployeeUpdateTarget.Employee.Id, Info.CurrentEmployee.Id);
                updateLocationTreeDb = new LocationTreeDb(conn);

                // If the start location is missing from the list, the loop never runs and the
                // result is empty.
                LocationTreeProfilePicker currentNode = locationProfilePickerList.FirstOrDefault(t => t.Id == leafStartId);

                while (currentNode != null && currentNode.GrantableProfiles.Any(gp => gp.Id > 0)) // Loop will exit if parent has no grantable profiles
                {
                    //does this location have add permission? If not, we should stop regardless
                    if (isNewEmployee && !updateLocationTreeDb.PermissionCheck(mDeviceInfo.CurrentEmployee.Id, currentNode.Id, Permissions.EmployeeAddRemove))
                        break;
                    // we should not allow an employee to grant profiles they don't have access to
                    if (!updateLocationTreeDb.PermissionCheck(mDeviceInfo.CurrentEmployee.Id, currentNode.Id, Permissions.GrantProfiles))
                        break;

                    selectableProfileLocations.Add(currentNode);

                    // Without this check, a self-parented node would be found again on every pass
                    // and the loop would never end.
                    if (currentNode.Id == currentNode.ParentId) //In ToolCrib case, parentId will be the same as its own Id
                        break;

                    currentNode = locationProfilePickerList.FirstOrDefault(t => t.Id == currentNode.ParentId);
                }
            }
            // Reversing the example 7, 4, 1 shows it as 1, 4, 7, with the topmost location first.
            selectableProfileLocations.Reverse(); // So display will be O -> H.
            return selectableProfileLocations;
        }

        protected void OnLocationSelected(LocationTreeProfilePicker selectedLocation)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_13, Info, delegate
            {
                if (selectedLocation == null)
                {
                    CancelCommand.Execute(null);
                    return;
                }

                mSelectedLocationTree = selectedLocation;

                List<NameId> profileList = new List<NameId>();

                // Default profiles are taken first in priority order and removed from
                // GrantableProfiles, so the alphabetic step cannot add them twice. For example,
                // defaults A then B, with grantable C, B, A, gives A, B, and then C. This changes
                // the picker object that was passed in.
                foreach (string defaultProfile in ProfileDefaults.DefaultProfilesPriorityOrder)
                {
                    NameId match = selectedLocation.GrantableProfiles.FirstOrDefault(gp => gp.DisplayName == defaultProfile);
                    if (match != null)
                    {
                        profileList.Add(match);
                        selectedLocation.GrantableProfiles.Remove(match);
                    }
                }

                // The -1 entry is left out here because it is only added below, when editing.
                profileList.AddRange(selectedLocation.GrantableProfiles.Where(gp => gp.Id != -1).OrderBy(gp => gp.DisplayName));
                //non default profiles - alphebetic, no header employee if updating

                if (!mIsAddingNewEmployee && mEmployeeUpdateTarget.LocationProfiles.Any(lp => lp.TargetID == selectedLocation.Id))
                {
                    // The -1 entry is offered only when the employee already has a relation at
                    // this location. SaveEmployee removes that relation when it is chosen.
                    NameId noHeaderProfile = selectedLocation.GrantableProfiles.FirstOrDefault(gp => gp.Id == -1);
                    if (noHeaderProfile != null)
                        profileList.Add(noHeaderProfile);
                } 

                PromptForProfile(profileList);
            }, CancelCommandExecute);
        }

        /// <summary>
        /// Because the base version only cancels, a derived class must show a picker and call
        /// OnProfileSelected for the flow to go on.
        /// </summary>
        public virtual void PromptForProfile(List<NameId> grantableProfiles) // Overridden by derived class, no header not permissible, in that case
        {
            CancelCommand.Execute(null);
        }

        protected void OnProfileSelected(NameId selectedProfile)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_14, Info, delegate
            {
                // The field is assigned before the null check, so a cancelled choice still
                // overwrites any earlier selection.
                mSelectedProfile = selectedProfile;

                if (selectedProfile == null)
                {
                    CancelCommand.Execute(null);
                    return;
                }

                if (mIsAddingNewEmployee)
                {
                    if (mSelectedLocationTree.LocationType.IsValidGeneralHomeLocation())
                        // General Location trees have general locations as the home bases.. Use location tool was scanned at
                        mEmployeeUpdateTarget.Employee.HomeLocationId = mSelectedLocationTree.Id;
                    else
                        // For toolcrib and this case, use the location's parent..
                        mEmployeeUpdateTarget.Employee.HomeLocationId = mSelectedLocationTree.ParentId;

                    // Only new employees are asked for names, last name first and then first name.
                    // Edits go straight to SaveEmployee with the names left as they are.
                    PromptForLastName();
                }
                else
                    SaveEmployee();
            }, CancelCommandExecute);
        }

        private void PromptForLastName()
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_15,Info, delegate
            {
                new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.FullKeyboard, LastNameUserPrompt,
                    LastNameDefault,
                    x =>
                    {
                        // A null reply from the keyboard is treated as a cancel. An empty string
                        // is accepted as the name.
                        if (x != null)
                        {
                            mEmployeeUpdateTarget.Employee.LastName = x;
                            PromptForFirstName();
                        }
                        else
                        {
                            CancelCommand.Execute(null);
                        }
                    }).Launch();
            }, CancelCommandExecute);
        }

        private void PromptForFirstName()
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_16,Info, delegate
            {
                new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.FullKeyboard, FirstNameUserPrompt,
                    FirstNameDefault,
                    x =>
                    {
                        if (x != null)
                        {
                            mEmployeeUpdateTarget.Employee.FirstName = x;
                            SaveEmployee();
                        }
                        else
                        {
                            CancelCommand.Execute(null);
                        }
                    }).Launch();
            }, CancelCommandExecute);
        }

        private void SaveEmployee()
        {
            // Runs as a background task. Both the failure action and the success message run
            // CancelCommand to end the flow.
            ErrorHandlerFactory.BackgroundTaskWithDisplayHandler(ConditionLocations.EmployeeAddAtDeviceVM_17,Info, delegate
            {
                Log.Write(string.Format("Selected {0}/{1} @\n {2}/{3} for user\n {4}/{5}",
                    mSelectedProfile.Id, mSelectedProfile.DisplayName, mSelectedLocationTree.Id,
                    mSelectedLocationTree.DisplayName,
                    mEmployeeUpdateTarget.Employee.Id, mEmployeeUpdateTarget.Employee.DisplayName));

                // A new employee gets exactly one relation: the chosen profile at the chosen
                // location.
                if (mIsAddingNewEmployee)
                    mEmployeeUpdateTarget.LocationProfiles = new List<WcfProfileRelation>
                    {
                        new WcfProfileRelation
                        {
                            ProfileID = mSelectedProfile.Id,
                            TargetID = mSelectedLocationTree.Id
                        }
                    };
                else
                {
                    // When editing, at most one relation per target location is expected, and only
                    // the first match is changed.
                    WcfProfileRelation profileRelationToChange =
                        mEmployeeUpdateTarget.LocationProfiles.FirstOrDefault(
                            lp => lp.TargetID == mSelectedLocationTree.Id);

                    if (profileRelationToChange != null) // Existing profile relation
                    {
                        // Of the profiles OnLocationSelected lists, -1 is only offered when this
                        // relation exists, so choosing it lands here and removes the relation.
                        if (mSelectedProfile.Id == -1) // No header profile selected
                        {
                            mEmployeeUpdateTarget.LocationProfiles.Remove(profileRelationToChange);
                        }
                        else // Different profile selected
                        {
                            profileRelationToChange.ProfileID = mSelectedProfile.Id;
                        }
                    }
                    else // Adding new profile relation
                        mEmployeeUpdateTarget.LocationProfiles.Add(new WcfProfileRelation
                        {
                            ProfileID = mSelectedProfile.Id,
                            TargetID = mSelectedLocationTree.Id
                        });
                }

                // The same updater call is used for both new and edited employees. The Id of -1 on
                // the employee marks the new case.
                EmployeeGuiUpdater updater = new EmployeeGuiUpdater(mEmployeeUpdateTarget, null);
                updater.Execute(Info);

                new MessageOverlayVM(GUIStrings.Success, Info, () => CancelCommand.Execute(null)).Launch();
            }, () => CancelCommand.Execute(null));
        }
    }
}
