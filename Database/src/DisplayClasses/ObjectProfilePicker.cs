/*
 * Binds one object's chosen profile for a picker view. It tracks the profiles that may be granted,
 * whether the choice can be edited, and text listing inherited profiles. Changing SelectedProfile
 * raises PropertyChanged and then the callback. IsEditable is computed only when GrantableProfiles
 * is set, from the selection held at that moment; a later change to SelectedProfile does not
 * recompute it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;


namespace Database.DisplayClasses
{
    public class ObjectProfilePicker : HotLinkListProviderBase, INotifyPropertyChanged, IProfilePicker
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(
            [CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }

        private readonly Action mChangedCallback;
        private NameId mSelectedProfile;
        private List<NameId> mGrantableProfiles;

        /// <summary>
        /// Writes the backing field directly, so neither PropertyChanged nor the callback fires
        /// here. IsEditable stays false until GrantableProfiles is assigned.
        /// </summary>
        public ObjectProfilePicker(
            int objectId,
            string objectName,
            int objectHomeId,
            NameId selectedProfile,
            Action onChangedCallback,
            HotLinkTargetTypes targetType)
            : base(targetType, objectId, objectName, objectHomeId)
        {
            mSelectedProfile = selectedProfile;
            mChangedCallback = onChangedCallback;
        }

        public NameId SelectedProfile
        {
            get
            {
                return mSelectedProfile;
            }
            set
            {
                // Only a differing value is stored; it then notifies bindings and calls the
                // callback, in that order.
                if (mSelectedProfile != value)
                {
                    mSelectedProfile = value;
                    OnPropertyChanged("SelectedProfile");
                    mChangedCallback?.Invoke();
                }
            }
        }

        public bool IsEditable { get; private set; }
        public bool IsVisible { get; set; }

        public List<NameId> GrantableProfiles
        {
            get
            {
                return mGrantableProfiles;
            }
            set
            {
                mGrantableProfiles = value;
                OnPropertyChanged("GrantableProfiles");

                // A missing selection, or one with Id -1, counts as none. In that case the picker
                // is editable if any grantable profile has another Id. Otherwise it is editable
                // only if the current selection appears in the list, matched by Contains. The
                // assigned list must not be null.
                if ((mSelectedProfile?.Id ?? -1) == -1)
                {
                    IsEditable = mGrantableProfiles.Any(p => p.Id != -1);
                }
                else
                {
                    IsEditable = mGrantableProfiles.Contains(SelectedProfile);
                }
            }
        }

        /// <summary>
        /// A null list gives empty text. Otherwise each profile's string form is joined with a
        /// comma and a line break, so two profiles show on two lines. No PropertyChanged is raised
        /// for InheritedProfilesDisplay.
        /// </summary>
        public void SetInheritedProfiles(List<InheritedProfileDisplay> profiles)
        {
            if (profiles == null)
            {
                InheritedProfilesDisplay = string.Empty;
            }
            else
            {
                InheritedProfilesDisplay = string.Join(", " + System.Environment.NewLine, profiles);
            }
        }

        public string InheritedProfilesDisplay { get; set; }

        public string DisplayName => ObjectName;
    }
}
