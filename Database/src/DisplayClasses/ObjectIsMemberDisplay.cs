/*
 * Represents one named object in a membership list that a view binds to. It raises change
 * notification and calls a supplied callback when its membership flag flips.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;


using ToolControlSystem.Enums;


namespace Database.DisplayClasses
{
    public class ObjectIsMemberDisplay : HotLinkListProviderBase, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(
            [CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }

        private bool mIsMember;
        private readonly Action mChangedCallback;

        /// <summary>
        /// IsMember is assigned before the callback is stored. The starting value therefore raises
        /// PropertyChanged but never calls the callback. A member is always visible, whatever
        /// isVisible says.
        /// </summary>
        public ObjectIsMemberDisplay(
            int id, 
            string name, 
            int homeLocationId, 
            bool isMember, 
            bool isVisible,
            bool isEditable,
            HotLinkTargetTypes type, 
            Action onChangedCallback)
            : base(type, id, name, homeLocationId)
        {
            IsMember = isMember;
            mChangedCallback = onChangedCallback;
            IsVisible = isVisible || isMember;
            IsEditable = isEditable;
        }

        public bool IsMember
        {
            get
            {
                return mIsMember;
            }
            set
            {
                // Assigning the same value does nothing. A real change notifies bindings first,
                // then calls the callback.
                if (mIsMember != value)
                {
                    mIsMember = value;
                    OnPropertyChanged("IsMember");
                    mChangedCallback?.Invoke();
                }
            }
        }

        public bool IsEditable { get; private set; }
        public bool IsVisible { get; private set; }
    }
}
