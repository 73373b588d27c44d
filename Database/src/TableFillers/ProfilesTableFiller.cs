/*
 * Brings profile data into line with the Permissions enum and the protected profile defaults.
 * FillProfilesTableWithMissingTasks adds a bit column for each permission name the Profiles table
 * lacks, and then rewrites the protected defaults so those columns get their intended values.
 * InitializeDefaultProfiles, on a service database only, first applies profile changes through
 * ProfileUpdater. It then re-reads the active profiles and corrects protected granting rights
 * through ProfilesGrantingUpdater. The granting step needs the profiles from the first step to
 * exist, because it looks up their ids by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Database.Constants;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.TableFillers
{
    public static class ProfilesTableFiller
    {
        public static void FillProfilesTableWithMissingTasks(DbConnection dbConnection, bool isServiceDb, StringBuilder logs)
        {
            bool bAddedPermissions = false;
            foreach (var p in Enum.GetNames(typeof(Permissions)))
            {
                if (!DbModificationHelper.DbColumnExists(@"Profiles", p, dbConnection))
                {
                    logs?.AppendLine(@"Adding: " + p);

                    const int defaultVal = 0;
                    // NOT NULL with a named default of 0 gives every existing row false for the
                    // new permission; each constraint is named DF_Profiles_ plus the permission
                    // name.
                    var command =
                        $@"ALTER TABLE Profiles ADD {p} bit CONSTRAINT DF_Profiles_{p} DEFAULT {defaultVal} NOT NULL";
                    using (var fillCmd = DalFactory.GetDbCommand(command, dbConnection))
                    {
                        fillCmd.ExecuteNonQuery();
                    }
                    bAddedPermissions = true;
                }
            }

            // Protected defaults are regenerated only when a column was added. Each one is written
            // over the active row found by its name, so the new columns take the generated values.
            if (bAddedPermissions)
            {
                var profileDb = new ProfileDb(dbConnection, isServiceDb);

                foreach (var p in ProfileDefaults.ProtectedNameCreators)
                {
                    var profile = p.Generator();
                    profile.Id = profileDb.GetActiveIdByName(p.Name);
                    profileDb.Update(profile);
                }

            }
        }
        public static void InitializeDefaultProfiles(DbConnection dbConnection, bool isServiceDb, StringBuilder logs)
        {
            if (isServiceDb)
            {
                var profileGetter = new Getters.WcfProfileGetter(dbConnection, null, null);
                var existingProfiles = profileGetter.FilterByActive();
                // One LogInfo, with employee id -1 and the current UTC time, is shared by both
                // update passes.
                var logInfo = new Database.ChangeLogging.LogInfo(dbConnection, -1, DateTime.UtcNow);

                var updatesToProtectedProfiles = GetUpdatesToProtectedProfiles(existingProfiles, logs);
                foreach (var update in updatesToProtectedProfiles)
                {
                    var updater = new UpdateManagers.ProfileUpdater(update, isServiceDb);
                    updater.ManageUpdate(logInfo);
                }

                var grantingDb = new ProfilesGrantingDb(dbConnection);
                existingProfiles = profileGetter.FilterByActive(); //this is now potentially updated, so re-filter
                var updatesToProtectedProfilesGranting = GetUpdatesToProtectedProfilesGranting(existingProfiles, grantingDb, logs);
                foreach (var update in updatesToProtectedProfilesGranting)
                {
                    var updater = new UpdateManagers.ProfilesGrantingUpdater(update, isServiceDb);
                    updater.ManageUpdate(logInfo);
                }
            }
            else
            {
                throw new NotSupportedException("Only supported on service");
            }
        }


        /// <summary>
        /// Returns the profiles to write. A protected name with no stored match yields its
        /// generated profile, with no id copied, to be added. A stored profile that fails
        /// ProfilesMatch yields the generated profile carrying the stored id. A stored profile
        /// flagged protected whose name is not protected is returned with the flag cleared. Names
        /// match case-insensitively, so a stored "admin" pairs with a protected "Admin".
        /// </summary>
        public static List<WcfProfile> GetUpdatesToProtectedProfiles(List<WcfProfile> existingProfiles, StringBuilder logs)
        {
            var updates = new List<WcfProfile>();
            foreach (var protectedProfile in ProfileDefaults.ProtectedNameCreators)
            {
                var existing = existingProfiles.FirstOrDefault(ep => string.Equals(ep.Name, protectedProfile.Name, StringComparison.OrdinalIgnoreCase));
                var expected = protectedProfile.Generator();
                if (existing == null)
                {
                    logs?.AppendLine($@"Protected profile {protectedProfile.Name} did not exist");
                    updates.Add(expected); //needs to be added
                }
                else if (!existing.ProfilesMatch(expected))
                {
                    logs?.AppendLine($@"Protected profile {protectedProfile.Name} does not match expected");

                    // Carrying the stored id over makes the updater replace that row rather than
                    // add a new one.
                    expected.Id = existing.Id;
                    updates.Add(expected);
                }
            }

            var profilesThatShouldNotBeProtected = existingProfiles.Where(ep => ep.Protected && !ProfileDefaults.ProtectedNames.Any(pn => string.Equals(pn, ep.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var profile in profilesThatShouldNotBeProtected)
            {
                // The flag is cleared on the object held in existingProfiles itself, and that same
                // object is queued.
                profile.Protected = false;
                logs?.AppendLine($@"Profile {profile.Name} is protected and should not be.  Updating");

                updates.Add(profile);
            }

            return updates;
        }

        /// <summary>
        /// For each protected profile, compares the target ids of its stored protected granting
        /// rows with the ids of the profiles named in GrantableProtectedProfileNames. On any
        /// difference it queues an update holding that profile's complete granting list.
        /// </summary>
        public static List<WcfProfilesGrantingUpdate> GetUpdatesToProtectedProfilesGranting(List<WcfProfile> existingProfiles, ProfilesGrantingDb dbGrantingProfiles, StringBuilder logs)
        {
            var updates = new List<WcfProfilesGrantingUpdate>();
            foreach (var protectedProfile in ProfileDefaults.ProtectedNameCreators)
            {
                var existing = existingProfiles.FirstOrDefault(ep => string.Equals(ep.Name, protectedProfile.Name, StringComparison.OrdinalIgnoreCase));

                var expectedGrantingProfileIds = new List<int>();
                foreach (var expectedName in protectedProfile.GrantableProtectedProfileNames)
                {
                    // First throws if a named grantable profile is not among the active profiles.
                    // InitializeDefaultProfiles therefore creates and re-reads the protected
                    // profiles before calling this.
                    expectedGrantingProfileIds.Add(
                        existingProfiles.First(ep => string.Equals(ep.Name, expectedName, StringComparison.OrdinalIgnoreCase)).Id
                        );
                }

                var actualGrantingAllPermissions = dbGrantingProfiles.GetProtectedProfilesGranting(existing.Id);
                var actualGrantingProtectedIds = actualGrantingAllPermissions.Select(pg => pg.TargetProfileId).ToList();

                // The count check catches a missing target and Except catches a wrong one. With
                // expected {3,4}: actual {3} differs in count, and actual {3,5} leaves {5} after
                // Except; either case triggers an update.
                if (actualGrantingProtectedIds.Count != expectedGrantingProfileIds.Count ||
                    actualGrantingProtectedIds.Except(expectedGrantingProfileIds).Count() > 0)
                {
                    logs?.AppendLine($@"Protected profile {protectedProfile.Name} does not have expected protected granting rights.  Correcting");

                    var update = new WcfProfilesGrantingUpdate();
                    update.ProfileId = existing.Id;

                    var allGrantingProfiles = dbGrantingProfiles.GetProfilesGrantingForId(existing.Id);
                    // Drops every row whose target is one of the current protected targets, so the
                    // rows left are the ones to keep unchanged.
                    allGrantingProfiles.RemoveAll(pg => actualGrantingProtectedIds.Contains(pg.TargetProfileId));

                    var protectedGrantingProfilesToAdd =
                            expectedGrantingProfileIds.Select(
                                pg => new WcfProfileGranting { GrantingProfileId = existing.Id, TargetProfileId = pg })
                            .ToList();

                    // Appending the expected protected targets to the kept rows yields the full
                    // list that replaces the profile's granting rights.
                    allGrantingProfiles.AddRange(protectedGrantingProfilesToAdd);

                    update.ProfilesGranted = allGrantingProfiles.ToArray();

                    updates.Add(update);
                }
            }

            return updates;
        }
    }

}
