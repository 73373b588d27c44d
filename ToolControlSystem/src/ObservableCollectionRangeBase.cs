using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;

namespace ToolControlSystem
{
    /// <summary>
    /// Background reads and every write funnel through one lock, and writes are marshalled to the
    /// UI thread while that lock is held, so a background enumeration never sees a half-applied batch.
    /// </summary>
    public class ObservableCollectionRangeBase<T> : ObservableCollection<T>, IEnumerable<T>, System.Collections.IEnumerable, ICollection<T>
    {
        /// <summary>Called when the locking mechanism should verify that the calling
        /// thread is not the thread on which the wrapped ObservableCollection is owned.</summary>
        private readonly Func<bool> mIsOnUIThread;

        /// <summary>Used to propagate updates from background threads to collection items. Expected
        /// to call the passed Action on the thread which owns the collection items.</summary>
        private readonly Action<Action, TimeSpan> mLaunchOnUIThreadWithExceptionsOnCallingThread;

        // Called after a modification is done to make items are read-only.
        private readonly Action<ICollection<T>> mPostModifyReadOnlyAction = null;

        // Lock to ensure that modification doesn't happen while in the middle of a batch update
        private readonly object mLockObject = new object();

        /// <summary>Extends an ObservableCollection allowing for range modifications and enumerations safe from
        /// UI thread updates while background threads are modifying the collection.</summary>
        /// <param name="isOnUIThread">Delegate to determine if the calling thread is the UI thread, which should not lock.</param>
        /// <param name="launchOnUIThreadWithExceptionsOnCallingThread">Delegate for safely launching code from a background thread
        /// onto the UI thread. Should throw TimeoutException after a reasonable amount of time or if the UI thread is busy.</param>
        protected ObservableCollectionRangeBase(Func<bool> isOnUIThread, Action<Action,
            TimeSpan> launchOnUIThreadWithExceptionsOnCallingThread)
        {
            mIsOnUIThread = isOnUIThread;
            mLaunchOnUIThreadWithExceptionsOnCallingThread = launchOnUIThreadWithExceptionsOnCallingThread;
            mPostModifyReadOnlyAction = null;
        }

        protected ObservableCollectionRangeBase(Func<bool> isOnUIThread,
            Action<Action, TimeSpan> launchOnUIThreadWithExceptionsOnCallingThread,
            Action<ICollection<T>> postModifyReadOnlyAction)
        {
            mIsOnUIThread = isOnUIThread;
            mLaunchOnUIThreadWithExceptionsOnCallingThread = launchOnUIThreadWithExceptionsOnCallingThread;
            mPostModifyReadOnlyAction = postModifyReadOnlyAction;
        }

        protected ObservableCollectionRangeBase(List<T> collection, Func<bool> isOnUIThread,
            Action<Action, TimeSpan> launchOnUIThreadWithExceptionsOnCallingThread,
            Action<ICollection<T>> postModifyReadOnlyAction)
            : base(collection)
        {
            mIsOnUIThread = isOnUIThread;
            mLaunchOnUIThreadWithExceptionsOnCallingThread = launchOnUIThreadWithExceptionsOnCallingThread;
            mPostModifyReadOnlyAction = postModifyReadOnlyAction;

            // Runs on a background task because ExecuteInLock warns when called on the UI thread;
            // the items passed in are made read-only once, like after any later change.
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                ExecuteInLock(() => { mPostModifyReadOnlyAction?.Invoke(Items); }));
        }

        /// <summary>Override to get an item in an ObservableCollection.</summary>
        public new T this[int index]
        {
            // Reads take the lock only, without hopping to the UI thread, so a background thread
            // can index while another batch waits for the UI; a UI-thread read needs no lock.
            get => mIsOnUIThread() ? base[index] : ExecuteInLock(() => base[index]);
            // The setter goes through the UI thread so PropertyChanged and CollectionChanged are
            // raised where bound views expect them.
            set => ExecuteLockedOnUIThread(() =>
            {
                base[index] = value;
                return value;
            });
        }

        /// <summary>Override to add an item in an ObservableCollection.</summary>
        public new void Add(T item)
        {
            Add(item, false);
        }

        /// <summary>Override to add an item in an ObservableCollection.</summary>
        public void Add(T item, bool isAsync = false)
        {
            // With isAsync true the call returns at once and any failure is only logged, never
            // thrown to the caller.
            ExecuteLockedOnUIThread(() => base.Add(item), isAsync);
        }

        /// <summary>Implementation of explicit interface.</summary>
        void ICollection<T>.Add(T item) => Add(item);

        /// <summary>Override to allow removing an item from an ObservableCollection.</summary>
        public new bool Remove(T item)
        {
            return ExecuteLockedOnUIThread(() => base.Remove(item));
        }

        /// <summary>Implementation of explicit interface.</summary>
        bool ICollection<T>.Remove(T item) => Remove(item);

        /// <summary>Override to allow removing an item from an ObservableCollection.</summary>
        public new void RemoveAt(int index)
        {
            // Unlike Remove, no value is returned, so the timeout-and-retry path is called
            // directly.
            ExecuteLockedOnUIThreadWithTimeout(() => base.RemoveAt(index));
        }

        /// <summary>Override to allow clearing an ObservableCollection. </summary>
        public new void Clear()
        {
            ExecuteLockedOnUIThreadWithTimeout(() => base.Clear());
        }

        /// <summary>Implementation of explicit interface.</summary>
        void ICollection<T>.Clear() => Clear();

        public new void Insert(int index, T item)
        {
            ExecuteLockedOnUIThreadWithTimeout(() => base.Insert(index, item));
        }

        public new void Move(int oldIndex, int newIndex)
        {
            ExecuteLockedOnUIThreadWithTimeout(() => base.Move(oldIndex, newIndex));
        }

        /// <summary>Serializes modify attempts on the collection in a background thread
        /// so the collection can be enumerated.</summary>
        private T_RESULT ExecuteInLock<T_RESULT>(Func<T_RESULT> theFunc)
        {
            var returnValue = default(T_RESULT);
            ExecuteInLock(() =>
            {
                returnValue = theFunc();
            });

            return returnValue;
        }

        public void ExecuteInLock(Action theAction)
        {
            // Only logs; the lock is still taken, so a UI-thread caller can block behind a
            // background batch that is itself waiting for the UI.
            if (mIsOnUIThread())
            {
                Log.Write(Log.Type.WARNING, "Unexpectedly called from UI thread: " + Environment.StackTrace);
            }

            lock (mLockObject)
            {
                theAction();
            }
        }

        private void ExecuteLockedOnUIThread(Action modifyAction, bool isAsync)
        {
            if (isAsync)
            {
                Task.Run(() => BaseExceptionHelper.ExceptionCatchAndLog(() => ExecuteLockedOnUIThreadWithTimeout(modifyAction)));
            }
            else
            {
                ExecuteLockedOnUIThreadWithTimeout(modifyAction);
            }
        }

        public void ExecuteLockedOnUIThreadWithTimeout(Action modifyAction, bool allowRetryOnTimeout = true)
        {
            try
            {
                ExecuteInLock(() =>
                {
                    // The lock is held across the UI dispatch, so the five-second timeout also
                    // bounds how long readers wait; the read-only action then runs in the same
                    // lock so no reader sees items before it.
                    mLaunchOnUIThreadWithExceptionsOnCallingThread(modifyAction, TimeSpan.FromSeconds(5));
                    mPostModifyReadOnlyAction?.Invoke(Items);
                });
            }
            catch (TimeoutException timeoutEx)
            {
                Log.Write(timeoutEx);
                // One retry only: after a 500 ms pause the second call passes false, so a second
                // timeout is rethrown to the caller.
                if (allowRetryOnTimeout)
                {
                    Thread.Sleep(500);
                    ExecuteLockedOnUIThreadWithTimeout(modifyAction, false);
                }
                else
                {
                    throw;
                }
            }
        }

        private T_RESULT ExecuteLockedOnUIThread<T_RESULT>(Func<T_RESULT> modifyFunc)
        {
            var returnValue = default(T_RESULT);
            ExecuteLockedOnUIThreadWithTimeout(() =>
            {
                returnValue = modifyFunc();
            });

            return returnValue;
        }

        /// <summary>
        /// Must run inside the UI-thread dispatch; the underlying list is changed directly, so only
        /// the single Reset raised by ModifyCollectionUnsafe reaches listeners, not one event per
        /// item.
        /// </summary>
        private void AddRangeUnsafe(IEnumerable<T> items, bool clearCollection)
        {
            ModifyCollectionUnsafe(collectionItems =>
            {
                if (clearCollection)
                {
                    collectionItems.Clear();
                }

                // A null range adds nothing; with clearCollection it still empties the collection.
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        collectionItems.Add(item);
                    }
                }
            }, false);
        }

        public void AddRange(List<T> items, bool isAsync = false)
        {
            // This is useful for large ranges since InsertItem in ObservableCollection<T> causes a notify
            // for each item, which can be slow for large collections.
            ExecuteLockedOnUIThread(() => AddRangeUnsafe(items, false), isAsync);
        }

        /// <summary>
        /// Always synchronous, so the caller sees the cleared and refilled list on return.
        /// </summary>
        public void ClearAndAddRange(List<T> items)
        {
            // This is useful for large ranges since InsertItem in ObservableCollection<T> causes a notify
            // for each item, which can be slow for large collections.
            ExecuteLockedOnUIThread(() => AddRangeUnsafe(items, true), false);
        }

        private void ModifyCollectionUnsafe(Action<IList<T>> modifyAction, bool suppressCollectionEvents = false)
        {
            // These lines mirror what a normal ObservableCollection does on its own
            CheckReentrancy();
            modifyAction(Items);

            // With events suppressed, bound views keep showing stale contents until some later
            // notification.
            if (!suppressCollectionEvents)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                // It seems to be overkill to try to pass the altered indices to NotifyCollectionChangedEventArgs
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        private void ModifyCollectionUnsafe(Func<IList<T>, NotifyCollectionChangedEventArgs> modifyAction)
        {
            // These lines mirror what a normal ObservableCollection does on its own
            CheckReentrancy();
            // The callback builds its own change args; returning null raises only the Count and
            // Item[] property changes.
            var collectionChangedArgs = modifyAction(Items);

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            if (collectionChangedArgs != null)
            {
                try
                {
                    // A handler may reject precise args, for example a multi-item range, so a
                    // Reset is sent instead and any further failure is only logged.
                    OnCollectionChanged(collectionChangedArgs);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                    // this is not critical, just fallback to full reset
                    try
                    {
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                    catch (Exception e2)
                    {
                        Log.Write(e2);
                    }
                }
            }
        }

        public void ModifyCollection(Action<IList<T>> modifyAction, bool isAsync = false,
            bool suppressCollectionEvents = false)
        {
            ExecuteLockedOnUIThread(() => ModifyCollectionUnsafe(modifyAction, suppressCollectionEvents), isAsync);
        }

        public void ModifyCollection(Func<IList<T>, NotifyCollectionChangedEventArgs> modifyAction, bool isAsync = false)
        {
            ExecuteLockedOnUIThread(() => ModifyCollectionUnsafe(modifyAction), isAsync);
        }

        /// <summary>
        /// This method allows for the overly optimized View models to be forced to update.
        /// </summary>
        public void RefreshSingleItem(int index, T oldItem, T newItem)
        {
            // Raises only the event, with no lock and no thread switch; the caller must already be
            // on the UI thread and have swapped the item.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                newItem, oldItem, index));
        }

        public new IEnumerator<T> GetEnumerator()
        {
            // Enumerates a snapshot copied under the lock, so later changes never invalidate the
            // enumerator.
            return ToList().GetEnumerator();
        }

        /// <summary>Implementation of explicit interface.</summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        private IEnumerable<T> GetEnumerableUnsafe() => Items;

        public bool All(Func<T, bool> predicate) => EnumerableReadOverride(x => x.All(predicate));

        public bool Any(Func<T, bool> predicate) => EnumerableReadOverride(x => x.Any(predicate));

        /// <summary>
        /// Reads the list with no lock or thread hop; meant for the UI thread, where modifications
        /// run, so it cannot block behind a batch.
        /// </summary>
        public bool Contains_UISafe(T value) => Enumerable.Contains(GetEnumerableUnsafe(), value);

        public new bool Contains(T value) => EnumerableReadOverride(x => x.Contains(value));

        /// <summary>Implementation of explicit interface.</summary>
        bool ICollection<T>.Contains(T value) => Contains(value);

        public new void CopyTo(T[] array, int arrayIndex) => EnumerableReadOverride(x => base.CopyTo(array, arrayIndex));

        /// <summary>Implementation of explicit interface.</summary>
        void ICollection<T>.CopyTo(T[] array, int arrayIndex) => CopyTo(array, arrayIndex);

        public new int Count
        {
            get
            {
                // Reads the count without the lock; use Count_Linq for a value consistent with an
                // in-progress batch.
                return base.Count;
            }
        }

        public int Count_Linq() => EnumerableReadOverride(x => x.Count());

        public int Count_Linq(Func<T, bool> predicate) => EnumerableReadOverride(x => x.Count(predicate));

        public T ElementAt(int index) => EnumerableReadOverride(x => x.ElementAt(index));

        public T First() => EnumerableReadOverride(x => x.First());

        public T FirstOrDefault() => EnumerableReadOverride(x => x.FirstOrDefault());

        public List<T> ToList() => EnumerableReadOverride(x => x.ToList());

        private T_RESULT EnumerableReadOverride<T_RESULT>(Func<IEnumerable<T>, T_RESULT> readFunction)
        {
            // Modifications run on the UI thread, so a UI-thread read needs no lock and cannot
            // wait on a batch that is itself waiting for the UI.
            if (mIsOnUIThread())
            {
                return readFunction(GetEnumerableUnsafe());
            }

            return ExecuteInLock(() => { return readFunction(GetEnumerableUnsafe()); });
        }

        private void EnumerableReadOverride(Action<IEnumerable<T>> readAction)
        {
            EnumerableReadOverride<object>(items =>
            {
                readAction(items);
                return null;
            });
        }
    }
}
