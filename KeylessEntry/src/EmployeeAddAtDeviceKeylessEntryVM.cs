/*
 * Adapts the base employee add/edit flow to a number keypad by replacing the location and profile
 * pickers with KeylessEntrySelectMenuVM lists and supplying placeholder names. Install lists
 * locations and marks the ones that can't be edited with the display's lock icon. An editable pick
 * goes to OnLocationSelected, a locked one shows a permission message, and a selection that is not
 * a location wrapper passes null. PromptForProfile lists profiles. OnClick forwards the choice
 * directly, or first asks for confirmation when an existing employee already holds a profile at
 * the selected location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Database;
using Database.DisplayClasses;
using GuiShared;
using GuiShared.Device.Employees;
using GuiShared.ViewModels;
using KeylessEntry.Menus;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace KeylessEntry;

public class EmployeeAddAtDeviceKeylessEntryVM : EmployeeAddAtDeviceVM
{
	public EmployeeAddAtDeviceKeylessEntryVM(IDeviceInfoBase deviceInfo, Action callback) 
		: base(deviceInfo, callback)
	{
	}

	/// <summary>
	/// Uses local time as yy/MM/dd HHmm, which together with "TMP" gives a placeholder name.
	/// </summary>
	protected override string FirstNameDefault => DateTime.Now.ToString("yy/MM/dd HHmm");
	protected override string LastNameDefault => "TMP";
	protected override string FirstNameUserPrompt => "First Name:";
	protected override string LastNameUserPrompt => "Last Name:";

	/// <summary>
	/// Wraps a location picker for menu display and passes its Id through unchanged.
	/// </summary>
	public class LocationTreeProfilePickerWrapper : IScreenObject, I_IdObject
	{
		private readonly char mUneditableIcon;

		public LocationTreeProfilePickerWrapper(LocationTreeProfilePicker item, char uneditableIcon)
		{
			this.Item = item;
			this.mUneditableIcon = uneditableIcon;
		}

		public string DisplayName
		{
			get
			{
				if (Item.IsEditable)
					return Item.DisplayName;
				// Concatenating the char with the name puts the lock icon directly in front of the
				// name for non-editable locations.
				return mUneditableIcon + Item.DisplayName;
			}
		}

		public int Id => Item.Id;

		public LocationTreeProfilePicker Item { get; }
	}

	#region Menu Q&A
	//menu overrides for keyless!
	public override void Install()
	{
		//replace menu with more suitable for number keypad
		KeylessEntrySelectMenuVM locationMenu = new(mDeviceInfo, "Select location:", mLocationProfilePickerList.Select(lp => new LocationTreeProfilePickerWrapper(lp, mDeviceInfo.EmbeddedDisplay.LockIcon)).ToList(), x =>
		{
			if (x is LocationTreeProfilePickerWrapper selectedLocation)
			{
				if(selectedLocation.Item.IsEditable)
					OnLocationSelected(selectedLocation.Item);
				else
					new MessageOverlayVM($"You don't have permission to change profile {selectedLocation.Item.SelectedProfile.DisplayName}",
						mDeviceInfo).Launch();
			}
			else
			{
				// Any selection that is not a location wrapper is treated as choosing no location.
				this.OnLocationSelected(null);
			}
		}, ConditionLocations.KeylessEntryEmployeeAddSelectLocation, mLocationProfilePickerList.Count() - 1,
			x => (x as LocationTreeProfilePickerWrapper)?.Item.IsEditable ?? true);
		locationMenu.Launch();
	}

	public override void PromptForProfile(List<NameId> grantableProfiles)
	{
		//replace select profile with more suitable for number keypad
		new KeylessEntrySelectMenuVM(this.mDeviceInfo, "Select profile:",
				grantableProfiles, x => OnClick((NameId)x, grantableProfiles),
				ConditionLocations.KeylessEntryEmployeeAddSelectProfile, 0
			).Launch();
	}

	private void OnClick(NameId selected, List<NameId> grantableProfiles)
	{
		//only one change type allowed

		// no changes have taken place
		if (selected == null || mIsAddingNewEmployee)
		{
			// Clearing the choice, or adding a new employee, cannot overwrite an existing profile,
			// so no confirmation is needed.
			this.OnProfileSelected(selected);
			return; //normal, proceed as usual
		}

		var locationProfiles = mEmployeeUpdateTarget.LocationProfiles;

		// Looks for a profile the employee already holds at the selected location tree.
		WcfProfileRelation existingProfileInfo = locationProfiles.FirstOrDefault(lp => lp.TargetID == mSelectedLocationTree.Id);
		if (existingProfileInfo != null)
		{
			// If the held profile is not among the grantable ones, this is null and shows as empty
			// in the message.
			var existingProfile = grantableProfiles.FirstOrDefault(gp => gp.Id == existingProfileInfo.ProfileID);

			string message;
			string replaceConfirm;

			// An Id of -1 means removing the profile rather than assigning one.
			if(selected.Id == -1) // indicate a clear of profile
			{
				message = $"Clear {existingProfile}?";
				replaceConfirm = "Clear";
			}
			else
			{
				message = $"Change {existingProfile}=>{selected}?";
				replaceConfirm = "Replace";
			}

			// Confirming applies the choice; cancelling reopens the profile menu with the same
			// list.
			new DialogOverlayVM(message, mDeviceInfo,
				r =>
				{
					if (r)
						OnProfileSelected(selected);
					else
						PromptForProfile(grantableProfiles);
				},
				replaceConfirm, "Cancel").Launch();
		}
		else //it's a new addition, just go
		{
			OnProfileSelected(selected);
		}
	}
	#endregion
}
