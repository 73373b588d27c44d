using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Profiles: a name and one bit column per Permissions member. A profile that was deleted in
    /// favour of another keeps its row with ReplacementProfileId set.
    /// </summary>
    public class ProfileDb : IDbUpdaterFull<WcfProfile>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mUseIdentityPK;

        /// <summary>
        /// For the service database, where the database makes the profile ids.
        /// </summary>
        public ProfileDb(LogInfo logInfo) : this(logInfo.DbConnection, true)
        {
        }

        public ProfileDb(DbConnection dbConnection, bool useIdentityPK = false)
        {
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        private static IEnumerable<Permissions> AllPermissions => Enum.GetValues(typeof(Permissions)).Cast<Permissions>();

        /// <summary>
        /// One entry per Permissions value, indexed by the value, all false.
        /// </summary>
        public static bool[] GetDefaultPermissionsArray()
        {
            return new bool[AllPermissions.Max(p => (int)p) + 1];
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfProfile profile)
        {
            var allowed = (profile.Permissions ?? new WcfPermission[0]).ToLookup(p => p.Task, p => p.Allowed);
            return new (string, SqlDbType, object)[]
                {
                    ("Name", SqlDbType.NVarChar, profile.Name),
                    ("ReplacementProfileId", SqlDbType.Int, profile.ReplacementProfileId),
                    ("Protected", SqlDbType.Bit, profile.Protected)
                }
                .Concat(Enum.GetNames(typeof(Permissions)).Distinct()
                    .Select(name => (name, SqlDbType.Bit, (object)allowed[(Permissions)Enum.Parse(typeof(Permissions), name)].Any(a => a))))
                .ToArray();
        }

        public void Add(WcfProfile profile)
        {
            profile.Id = Insert(mDbConnection, "Profiles", mUseIdentityPK, "ID", profile.Id, Values(profile));
        }

        public void Update(WcfProfile profile)
        {
            DbCommandHelper.Update(mDbConnection, "Profiles", ("ID", SqlDbType.Int, profile.Id), Values(profile));
        }

        /// <summary>
        /// Moves every employee and group that holds the profile to the replacement, or takes the
        /// profile from them when there is none. With a replacement the profile is kept, marked as
        /// replaced; without one its row is removed. Membership moves have no event type of their
        /// own, so no events come back.
        /// </summary>
        public List<WcfEventLog> Delete(WcfProfile profile, WcfProfile replacement)
        {
            var id = Param("@id", SqlDbType.Int, profile.Id);
            if (replacement == null)
            {
                Execute(mDbConnection, @"DELETE FROM Employees_Locations_Profiles WHERE ProfileId = @id;
DELETE FROM Groups_Locations_Profiles WHERE ProfileId = @id;
DELETE FROM Profiles WHERE ID = @id;", id);
            }
            else
            {
                Execute(mDbConnection, @"DELETE FROM Employees_Locations_Profiles WHERE ProfileId = @id AND EXISTS (SELECT 1 FROM Employees_Locations_Profiles r
    WHERE r.ProfileId = @replacementId AND r.EmployeeId = Employees_Locations_Profiles.EmployeeId AND r.LocationId = Employees_Locations_Profiles.LocationId);
UPDATE Employees_Locations_Profiles SET ProfileId = @replacementId WHERE ProfileId = @id;
DELETE FROM Groups_Locations_Profiles WHERE ProfileId = @id AND EXISTS (SELECT 1 FROM Groups_Locations_Profiles r
    WHERE r.ProfileId = @replacementId AND r.GroupId = Groups_Locations_Profiles.GroupId AND r.LocationId = Groups_Locations_Profiles.LocationId);
UPDATE Groups_Locations_Profiles SET ProfileId = @replacementId WHERE ProfileId = @id;
UPDATE Profiles SET ReplacementProfileId = @replacementId WHERE ID = @id;",
                    id, Param("@replacementId", SqlDbType.Int, replacement.Id));
            }
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Frees the name from any other profile, so the profile with the id can take it.
        /// </summary>
        public void ClearUniqueFieldsNotAssignedToId(int id, string name)
        {
            if (name == null)
                return;
            Execute(mDbConnection, "UPDATE Profiles SET Name = NULL WHERE Name = @name AND ID <> @id",
                Param("@name", SqlDbType.NVarChar, name), Param("@id", SqlDbType.Int, id));
        }

        /// <summary>
        /// Id of the active (not replaced) profile with the name, or -1.
        /// </summary>
        public int GetActiveIdByName(string name)
        {
            var id = Scalar(mDbConnection, "SELECT ID FROM Profiles WHERE Name = @name AND ReplacementProfileId IS NULL",
                Param("@name", SqlDbType.NVarChar, name));
            return id == null ? -1 : Convert.ToInt32(id);
        }

        /// <summary>
        /// The permissions of every profile the employee holds, directly or through a group, at
        /// the location or above it, combined: an entry is true when any of them allows it. The
        /// array is indexed by the Permissions value.
        /// </summary>
        public bool[] GetEmployeeCombinedPermissions(int employeeId, int locationId)
        {
            var permissions = GetDefaultPermissionsArray();
            var names = Enum.GetNames(typeof(Permissions)).Distinct().ToList();
            var rows = Read(mDbConnection, $@"SELECT {string.Join(", ", names.Select(n => "p." + n))} FROM Profiles p WHERE p.ID IN (
    SELECT elp.ProfileId FROM LocationsClosure tree
    INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
    WHERE tree.Descendant = @locationId AND elp.EmployeeId = @employeeId
    UNION
    SELECT glp.ProfileId FROM LocationsClosure tree
    INNER JOIN Groups_Locations_Profiles glp ON glp.LocationId = tree.Ancestor
    INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
    WHERE tree.Descendant = @locationId AND eg.EmployeeId = @employeeId)",
                r => names.Select(n => !Convert.IsDBNull(r[n]) && Convert.ToBoolean(r[n])).ToList(),
                Param("@employeeId", SqlDbType.Int, employeeId), Param("@locationId", SqlDbType.Int, locationId));
            foreach (var row in rows)
            {
                for (var i = 0; i < names.Count; i++)
                {
                    if (row[i])
                        permissions[(int)Enum.Parse(typeof(Permissions), names[i])] = true;
                }
            }
            return permissions;
        }
    }
}
