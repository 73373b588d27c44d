/*
 * Checks an employee update in two separate passes. Validate checks content: it delegates to the
 * employee and PIN validators. On the service database it also refuses changes that would remove
 * the last active employee able to edit profiles, and it stops employees deactivating themselves.
 * ValidateAuthorization compares the update with the stored record and checks the logged-in
 * employee's permission for each kind of change, including group and location profile changes.
 * ValidateAuthorization reads update.Employee without a null check, so it relies on Employee being
 * set.
 */
using Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfEmployeeUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfEmployeeUpdate update, LogInfo logInfo, bool isServiceDb)
        {
            update.CleanUpStringProperties();
            List<ValidationError> errorList = new List<ValidationError>();

            if (update.Employee == null)
            {
                // With no employee there is no id to report, so -1 is used, and the detail names
                // the missing Employee property.
                errorList.Add(new ValidationError(-1, ValidationErrorTypes.RequiredValueMissing, FieldTypes.Undefined, string.Empty, nameof(update.Employee)));
            }
            else
            {
                errorList.AddRange(update.Employee.Validate(logInfo.DbConnection, isServiceDb));
            }

            if (update.EmployeePin != null)
            {
                // The PIN is checked even when Employee is null, so both errors can come back from
                // one call.
                errorList.AddRange(update.EmployeePin.Validate());
            }

            // Everything below reads Employee's fields, so a missing Employee returns here with
            // the errors collected so far.
            if (update.Employee == null)
            {
                return errorList;
            }

            // On the service database, this blocks any change that would leave no active employee
            // able to edit profiles. The lookup runs only when the update could affect that right.
            // Note that the condition also fires for every employee being deactivated.
            if (isServiceDb && (update.Employee.Deactivated || (update.EmployeeAccess?.Delete ?? false) || update.LocationProfiles != null))
            {
                EmployeeDb employeeDb = new EmployeeDb(logInfo.DbConnection, isServiceDb);
                List<int> empIDsWhoCanEditProfiles = employeeDb.GetActiveEmployeeIdsWhoCanEditProfiles();
                // The guard fires only when exactly one such employee exists and it is the one
                // being updated. For example, ids [7] with Employee.Id 7 enters, while [7, 9] does
                // not, since another employee keeps the right.
                if (empIDsWhoCanEditProfiles.Count == 1 && empIDsWhoCanEditProfiles.First() == update.Employee.Id) // Editing your own edit profiles permission?
                {
                    string errorMessage = null;
                    // Only the first matching cause becomes the message, taken in this order:
                    // deactivation, then access deletion, then profile changes.
                    if (update.Employee.Deactivated)
                    {
                        errorMessage = GUIStrings.DeactivationProhibited;
                    }
                    else if (update.EmployeeAccess?.Delete ?? false)
                    {
                        errorMessage = $"{GUIStrings.AdminLogin} - {GUIStrings.ClearProhibited}";
                    }
                    else if (update.LocationProfiles != null)
                    {
                        // Only the profile at the root location is inspected; a root entry missing
                        // from the new list is treated as clearing it.
                        WcfProfileRelation rootProLoc = update.LocationProfiles.FirstOrDefault(p => p.TargetID == ToolControlSystem.EventLog.EventLog.ROOT_LOCATION_ID);
                        if (rootProLoc == null)
                        {
                            errorMessage = $"{GUIStrings.Profile} - {GUIStrings.ClearProhibited}";
                        }
                        else
                        {
                            // The profile is loaded from the database and must list EditProfiles
                            // as allowed. A missing profile, a missing permission list or a
                            // missing EditProfiles entry all count as losing the right.
                            WcfProfile profile = new WcfProfileGetter(logInfo.DbConnection).GetByPrimaryKey(rootProLoc.ProfileID);
                            WcfPermission editProfiles = profile?.Permissions?.FirstOrDefault(p => p.Task == Permissions.EditProfiles);
                            if (editProfiles == null || !editProfiles.Allowed)
                            {
                                errorMessage = $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}";
                            }
                        }
                    }

                    // A LocationProfiles change that keeps an allowed root profile leaves
                    // errorMessage null and adds nothing.
                    if (errorMessage != null)
                    {
                        errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.ProhibitedValueDetected, FieldTypes.Undefined, string.Empty, $"{errorMessage} ({GUIStrings.MustHaveEmployeeWithEditProfilesPermission})"));
                    }
                }
            }

            // This check holds on any database. The logged-in employee may not deactivate their
            // own record, and this can add a second error beside the one above.
            if (update.Employee.Deactivated && logInfo.EmployeeId == update.Employee.Id)
            {
                errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.ProhibitedValueDetected, FieldTypes.Undefined, string.Empty, $"{GUIStrings.DeactivationProhibited}: {GUIStrings.EmployeeCantDeactivateHimself}"));
            }

            return errorList;
        }

        public static List<ValidationError> ValidateAuthorization(this WcfEmployeeUpdate update, LogInfo logInfo)
        {
            List<ValidationError> errorList = new List<ValidationError>();

            bool[] loggedInPermissions;
            ProfileDb profileDb;
            profileDb = new ProfileDb(logInfo.DbConnection, false);
            // Permissions are combined for the logged-in employee at the home location given in
            // the update, giving a bool array indexed by the Permissions value.
            loggedInPermissions = profileDb.GetEmployeeCombinedPermissions(logInfo.EmployeeId, update.Employee.HomeLocationId);

            // The stored version of the employee; when it is null the id has no record, and the
            // change is handled like an add.
            WcfEmployeeUpdate oldEmpUpdate = new WcfEmployeeUpdateGetter(logInfo.DbConnection).GetByPrimaryKey(update.Employee.Id);
            WcfEmployee oldEmp = oldEmpUpdate?.Employee;

            // Creating an employee or toggling Deactivated needs only EmployeeAddRemove; in that
            // branch the field-by-field checks below are skipped.
            if ((oldEmp == null || oldEmp.Deactivated != update.Employee.Deactivated))
            {
                if (!loggedInPermissions[(int)Permissions.EmployeeAddRemove])
                {
                    errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.EmployeeAddRemove)} permission"));
                    Log.Write("Employee didn't have permission for add/removal of employees.");
                }
            }
            else
            {
                // Each changed field group is checked against its own permission, and all failures
                // are collected. string.Equals treats two nulls as unchanged but null versus "" as
                // a change.
                if (!string.Equals(oldEmp.Badge, update.Employee.Badge) && !loggedInPermissions[(int)Permissions.BadgeEdit])
                {
                    errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.BadgeEdit)} permission"));
                    Log.Write("Employee didn't have permission for changing badge.");
                }

                if (!string.Equals(oldEmp.UserName, update.Employee.UserName) && !loggedInPermissions[(int)Permissions.AdminAccessEdit])
                {
                    errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.AdminAccessEdit)} permission"));
                    Log.Write("Employee didn't have permission for changing admin user name.");
                }

                // Name fields, title and CustomerId all fall under EmployeeInfoEdit, so changing
                // any one of them needs it.
                if ((!string.Equals(oldEmp.FirstName, update.Employee.FirstName) ||
                     !string.Equals(oldEmp.LastName, update.Employee.LastName) ||
                     !string.Equals(oldEmp.MiddleInitial, update.Employee.MiddleInitial) ||
                     !string.Equals(oldEmp.Title, update.Employee.Title))
                    || !string.Equals(oldEmp.CustomerId, update.Employee.CustomerId))
                {
                    if (!loggedInPermissions[(int)Permissions.EmployeeInfoEdit])
                    {
                        errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.EmployeeInfoEdit)} permission"));
                        Log.Write("Employee didn't have permission edit personal info of employees.");
                    }
                }

                // Phone, email and carrier share ContactInfoEdit; carrier is compared with !=
                // rather than string.Equals.
                if (!string.Equals(oldEmp.CellPhone, update.Employee.CellPhone) ||
                    !string.Equals(oldEmp.Email, update.Employee.Email) ||
                    oldEmp.Carrier != update.Employee.Carrier)
                {
                    if (!loggedInPermissions[(int)Permissions.ContactInfoEdit])
                    {
                        errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.ContactInfoEdit)} permission"));
                        Log.Write("Employee didn't have permission to edit contact info of employees.");
                    }
                }

                // Moving the home location needs EmployeeAddRemove, and loggedInPermissions was
                // computed at the new location, not the old one.
                if (oldEmp.HomeLocationId != update.Employee.HomeLocationId && !loggedInPermissions[(int)Permissions.EmployeeAddRemove])
                {
                    errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.EmployeeAddRemove)} permission for home location"));
                    Log.Write("Employee didn't have permission to edit home location of employees.");
                }
            }

            LocationTreeDb locationTreeDb = new LocationTreeDb(logInfo.DbConnection);
            if (update.Groups != null)
            {
                // Group changes are the symmetric difference of old and new ids, so only added or
                // removed groups are checked: old [1,2] with new [2,3] checks 1 and 3. Null Groups
                // means no group change was sent.
                List<int> oldGroups = oldEmpUpdate == null ? new List<int>() : oldEmpUpdate.Groups.ToList();
                List<int> newGroups = update.Groups.ToList();
                IEnumerable<int> groupsToModify = oldGroups.Except(newGroups).Union(newGroups.Except(oldGroups));

                WcfGroupGetter groupGetter = new WcfGroupGetter(logInfo.DbConnection);
                foreach (int groupId in groupsToModify)
                {
                    // Permission is checked at each group's own home location, separately from the
                    // employee-level permissions above.
                    WcfGroup group = groupGetter.GetByPrimaryKey(groupId);
                    if (!locationTreeDb.PermissionCheck(logInfo.EmployeeId, group.HomeLocationId, Permissions.GroupMemberChange))
                    {
                        errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.Undefined, string.Empty, $"{GUIStrings.Group} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.GroupMemberChange)} permission group id = {groupId}"));
                        Log.Write($"Employee didn't have permission to modify group membership, group id = {groupId}.");
                    }
                }
            }

            if (update.LocationProfiles != null)
            {
                List<WcfProfileRelation> oldProfiles = oldEmpUpdate == null ? new List<WcfProfileRelation>() : oldEmpUpdate.LocationProfiles.ToList();
                List<WcfProfileRelation> newProfiles = update.LocationProfiles.ToList();
                // Same symmetric difference for profile relations; Except and Union use
                // WcfProfileRelation's equality, so what counts as changed depends on how that
                // type compares.
                IEnumerable<WcfProfileRelation> profilesToModify = oldProfiles.Except(newProfiles).Union(newProfiles.Except(oldProfiles));
                ProfilesGrantingDb profilesGrantingDb = new ProfilesGrantingDb(logInfo.DbConnection);
                foreach (WcfProfileRelation locProfile in profilesToModify)
                {
                    // Removed relations are checked the same way as added ones. A single relation
                    // can yield two errors: no view permission at its location, and a profile the
                    // logged-in employee can't grant there.
                    if (!locationTreeDb.PermissionCheck(logInfo.EmployeeId, locProfile.TargetID, Permissions.LocationInfoView))
                    {
                        errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.ProfileRelations, locProfile.ProfileID.ToString(), $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: {nameof(Permissions.LocationInfoView)} permission, location id = {locProfile.TargetID}"));
                        Log.Write($"Employee didn't have permission to view profiles at that location. location id = {locProfile.TargetID}");
                    }

                    List<NameId> profilesGrantableAtLoc = profilesGrantingDb.GetProfilesGrantableByEmployeeAtLocation(logInfo.EmployeeId, locProfile.TargetID);
                    if (!profilesGrantableAtLoc.Exists(x => x.Id == locProfile.ProfileID))
                    {
                        errorList.Add(new ValidationError(update.Employee.Id, ValidationErrorTypes.NoPermission, FieldTypes.ProfileRelations, locProfile.ProfileID.ToString(), $"{GUIStrings.Profile} - {GUIStrings.ChangeProhibited}: no permission to grant profile type at location id = {locProfile.TargetID}"));
                        Log.Write($"Employee didn't have permission to grant the desired profile type at that location. location id = {locProfile.TargetID}");
                    }
                }
            }


            // An empty list means every changed part of the update is permitted for the logged-in
            // employee.
            return errorList;
        }
    }
}
