/*
 * Holds an inherited item and the grantor it came from, each as an id and name pair, plus whether
 * that grantor is a group.
 */
namespace ToolControlSystem.DisplayClasses
{
    public class InheritedProfileDisplay
    {
        public InheritedProfileDisplay(int inheritedId, string inheritedName, int grantorId, string grantorName,
            bool grantorIsGroup)
        {
            Inherited = new NameId(inheritedId, inheritedName);
            Grantor = new NameId(grantorId, grantorName);
            GrantorIsGroup = grantorIsGroup;
        }

        public NameId Inherited { get; }
        public NameId Grantor { get; }
        public bool GrantorIsGroup { get; }

        /// <summary>
        /// Example: inherited "Admin" from grantor "Shift A" gives "Admin (Shift A)".
        /// </summary>
        public override string ToString() => $"{Inherited.DisplayName} ({Grantor.DisplayName})";
    }
}
