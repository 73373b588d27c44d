using System;
using System.Collections.Generic;
using System.Linq;
using Database.Getters;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service
{
    public static class JsonHelpers
    {
        /// <summary>
        /// The value of the first query parameter named key (any case); null when there is none or
        /// key is null.
        /// </summary>
        public static string GetQueryValue(IEnumerable<KeyValuePair<string, string>> queryPairs, string key)
        {
            return key == null ? null : queryPairs.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>
        /// The query parameters that filter on a related object, such as "employee-lastname", for
        /// the given object names; the getters split the names into their paths.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetExtendedFilteringData(IEnumerable<KeyValuePair<string, string>> queryPairs, List<string> objectTypes)
        {
            char delimiter = AbstractGetter<WcfEventLog>.PARAMETER_PATH_DELIMITER;
            return queryPairs.Where(p => p.Key.IndexOf(delimiter) > 0
                && objectTypes.Contains(p.Key.Substring(0, p.Key.IndexOf(delimiter)), StringComparer.OrdinalIgnoreCase)).ToList();
        }
    }
}
