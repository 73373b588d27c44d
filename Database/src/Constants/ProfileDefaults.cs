using System;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Constants
{
    /// <summary>
    /// The protected profiles every service database holds. ProfilesTableFiller creates them and
    /// ProfileUpdater keeps them from being changed to anything else.
    /// </summary>
    public static class ProfileDefaults
    {
        public const string Administrator = "Administrator";

        /// <summary>
        /// A protected profile: its name, how to build its expected content, and the protected
        /// profiles its members may grant.
        /// </summary>
        public class ProtectedNameCreator
        {
            public ProtectedNameCreator(string name, Func<WcfProfile> generator, params string[] grantableProtectedProfileNames)
            {
                Name = name;
                Generator = generator;
                GrantableProtectedProfileNames = grantableProtectedProfileNames;
            }

            public string Name { get; }
            public Func<WcfProfile> Generator { get; }
            public string[] GrantableProtectedProfileNames { get; }
        }

        public static readonly ProtectedNameCreator[] ProtectedNameCreators =
        {
            new ProtectedNameCreator(Administrator, () => CreateProtected(Administrator, true), Administrator)
        };

        public static readonly string[] ProtectedNames = ProtectedNameCreators.Select(p => p.Name).ToArray();

        /// <summary>
        /// Profiles listed first, in this order, when a profile is picked for an employee.
        /// </summary>
        public static readonly string[] DefaultProfilesPriorityOrder = { Administrator };

        private static WcfProfile CreateProtected(string name, bool allowed)
        {
            return new WcfProfile
            {
                Name = name,
                Protected = true,
                Permissions = Enum.GetValues(typeof(Permissions)).Cast<Permissions>().Distinct().Select(p => new WcfPermission(p, allowed)).ToArray()
            };
        }
    }
}
