using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace Database.DisplayClasses
{
    /// <summary>
    /// Location tree node for assigning access profiles. Selecting a profile on a node pushes it
    /// down as an inherited profile to every node below it.
    /// </summary>
    public class LocationTreeProfilePicker : LocationTreeDisplay, IHotLinkListProvider, IProfilePicker
    {
        private Action mChangedCallback;
        private NameId mSelectedProfile;
        private List<NameId> mGrantableProfiles;

        public LocationTreeProfilePicker(int id, string name, LocationTypes type, int parentId, NameId selectedProfile, Action onChangedCallback, string customerId = null)
            : base(id, name, parentId, type, customerId, false)
        {
            mSelectedProfile = selectedProfile;
            mChangedCallback = onChangedCallback;
        }

        /// <summary>
        /// A null SelectedProfile also expands the node, because null?.Id is null, and null is not
        /// equal to -1.
        /// </summary>
        public override bool InitiallyExpanded()
        {
            //Load the portion of the tree where a profile or an inherited profile exists
            //so the administrator can explore the hierarchy
            if (SelectedProfile?.Id != -1 || InheritedProfiles.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Keeps at most one inherited entry per grantor and grantor kind. An Id of -1 means the
        /// grantor cleared its profile, so the old entry is removed and nothing replaces it.
        /// </summary>
        public void AncestorProfileChanged(InheritedProfileDisplay newItem)
        {
            //PropertyChanged needs to be called otherwise the item profilepicker cell won't trigger an update of bound combobox
            var existing = InheritedProfiles.FirstOrDefault(ip => ip.Grantor.Id == newItem.Grantor.Id && ip.GrantorIsGroup == newItem.GrantorIsGroup);
            if (existing != null)
            {
                InheritedProfiles.Remove(existing);
            }
            if (newItem.Inherited.Id != -1)
            {
                InheritedProfiles.Add(newItem);
            }
            OnPropertyChanged(nameof(InheritedProfiles));
        }

        public NameId SelectedProfile
        {
            get => mSelectedProfile;
            set
            {
                // The object casts force a reference comparison, so an equal NameId from a new
                // instance still counts as a change.
                if ((object)mSelectedProfile != (object)value)
                {
                    mSelectedProfile = value;
                    OnPropertyChanged(nameof(SelectedProfile));
                    mChangedCallback?.Invoke();
                    // Dereferences the new value, so assigning null throws NullReferenceException
                    // here. The callback and notification have already fired by that point.
                    var newInherited = new InheritedProfileDisplay(mSelectedProfile.Id, mSelectedProfile.DisplayName, Id, Name, false);
                    //If we changed the current node, update all descendants
                    foreach (var t in Traverse().Skip(1))
                    {
                        t.AncestorProfileChanged(newInherited);
                    }
                }
            }
        }
        public bool IsEditable { get; private set; }
        public List<LocationTreeProfilePicker> Children { get; set; }

        /// <summary>
        /// Depth-first, pre-order walk that starts with this node, using an explicit stack to avoid
        /// recursion. Children must be non-null on every node reached, or the walk throws.
        /// </summary>
        public IEnumerable<LocationTreeProfilePicker> Traverse()
        {
            var stack = new Stack<LocationTreeProfilePicker>();
            stack.Push(this);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;

                foreach (var child in current.Children)
                    stack.Push(child);
            }
        }

        public List<NameId> GrantableProfiles
        {
            get => mGrantableProfiles;
            set
            {
                // The list must not be null, because the editability check below enumerates it.
                mGrantableProfiles = value;
                OnPropertyChanged(nameof(GrantableProfiles));
                //If the selected profile is null (a node with no record in _PROFILE), it means whatever we have in GrantableProfiles
                //are valid choices. If we have a non-null selected profile, only allow edits if it is the grantable profile.
                if ((mSelectedProfile?.Id ?? -1) == -1)
                {
                    // A node with no profile of its own can be edited if any real profile, meaning
                    // Id not equal to -1, can be granted.
                    IsEditable = mGrantableProfiles.Any(p => p.Id != -1);
                }
                else
                {
                    // Contains uses NameId equality, so this depends on how NameId compares
                    // instances.
                    IsEditable = mGrantableProfiles.Contains(SelectedProfile);
                }
            }
        }

        public List<InheritedProfileDisplay> InheritedProfiles { get; set; }

        /// <summary>
        /// Shows each inherited profile by its ToString text, separated by a comma and a line
        /// break.
        /// </summary>
        public string InheritedProfilesDisplay => string.Join($", {Environment.NewLine}", InheritedProfiles);

        public List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection)
        {
            var hotLinkOptions = new List<HotLinkOption>();
            if (isSingleSelection)
            {
                hotLinkOptions.Add(new LocationHotLinkOption(HotLinkMenuGroupTypes.SystemGroup, Id, Id));
            }
            return hotLinkOptions;
        }
    }
}
