using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Common
{
    /// <summary>
    /// INotifyPropertyChanged base for view models and data contracts. When an event wrapper is
    /// loaded (the GUI posts to its UI thread), PropertyChanged is raised through it. Nothing of
    /// this class is serialized.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        private static Action<Action> sEventWrapper;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        // Handlers this object attached to other objects, so they can be detached by source.
        [NonSerialized]
        private Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler> mAttachedHandlers;

        public static void LoadEventWrapper(Action<Action> eventWrapper)
        {
            sEventWrapper = eventWrapper;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }

            var args = new PropertyChangedEventArgs(propertyName);
            var wrapper = sEventWrapper;
            if (wrapper != null)
            {
                wrapper(() => handler(this, args));
            }
            else
            {
                handler(this, args);
            }
        }

        protected void AddPropertyChangeHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            lock (this)
            {
                if (mAttachedHandlers == null)
                {
                    mAttachedHandlers = new Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler>();
                }
                mAttachedHandlers.TryGetValue(source, out var existing);
                mAttachedHandlers[source] = existing + handler;
            }
            source.PropertyChanged += handler;
        }

        /// <summary>
        /// Detaches every handler that AddPropertyChangeHandler attached to source.
        /// </summary>
        protected void RemovePropertyChangeHandler(INotifyPropertyChanged source)
        {
            PropertyChangedEventHandler handlers = null;
            lock (this)
            {
                if (mAttachedHandlers != null && mAttachedHandlers.TryGetValue(source, out handlers))
                {
                    mAttachedHandlers.Remove(source);
                }
            }
            if (handlers != null)
            {
                foreach (PropertyChangedEventHandler handler in handlers.GetInvocationList())
                {
                    source.PropertyChanged -= handler;
                }
            }
        }
    }
}
