/*
 * Helpers for permission checks. A required set, optionally prefixed with MultiObjectEdit, is
 * tested against a per-user boolean table indexed by each permission's integer value. A set that
 * fails the test can be turned into an InvalidPermissions condition that lists the required
 * permissions by converter name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ToolControlSystem.Enums
{
    public static class PermissionHelpers
    {
        public static List<Permissions> GetMultiObjectEditPermissions(this IEnumerable<Permissions> specificPermissions)
        {
            var permissions = new List<Permissions>
            {
                Permissions.MultiObjectEdit
            };
            permissions.AddRange(specificPermissions);
            return permissions;
        }
        
        /// <summary>
        /// userPermissions must have an entry at every required permission's integer value, or the
        /// indexer throws. An empty required set yields true because All over nothing succeeds.
        /// </summary>
        public static bool CheckPermissions(this IEnumerable<Permissions> requiredPermissions, IReadOnlyList<bool> userPermissions) =>
            requiredPermissions.All(p => userPermissions[(int)p]);


        public static ConditionInfo GetInvalidPermissionsConditionInfo(this IEnumerable<Permissions> requiredPermissions,
            ConditionLocations location)
        {
            var converter = TypeDescriptor.GetConverter(typeof(Permissions));
            return new ConditionInfo(ConditionCodes.InvalidPermissions, location,
                $"{LocalizedText.GUIStrings.Required}: {string.Join(",", requiredPermissions.Select(p => converter.ConvertToString(p)))}");
        }
    }
}
