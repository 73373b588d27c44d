/*
 * Keeps a stack of overlay view models shown on top of the GUI. Overlays requested through
 * OverlayRequestEvent are appended to Items, hooked to their Finished event and then activated; a
 * finished overlay is unhooked and removed. After each add or remove, RefreshIsTop marks only the
 * last item as top, and ShowOverlay tracks whether any overlay remains. Setting ShowOverlay
 * recomputes DisableUnderlyingControls. Dispose unsubscribes, detaches every Finished handler and
 * empties the list.
 */
#nullable enable
using System;
using Common;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using GuiShared;
using System.Windows;
using GuiShared.ViewModels;

namespace GuiShared
{
    public class OverlayManager : NotifyPropertyChangedBase, IDisposable
    {
        private readonly IDisplayManagerBase mInfo;

        public bool EnablePadding { get; }

        public OverlayManager(IDisplayManagerBase info, GuiTypes guiType)
        {
            // EnablePadding is fixed at construction from the GUI type and never changes
            // afterwards.
            EnablePadding = !guiType.DoesGuiTypeSoftwareControlOS();
            mInfo = info;
            Items = info.ObservableCollectionFactory.Create<AbstractOverlayBaseVM>();
            mInfo.EventManager.GetEvent<Events.OverlayRequestEvent>().Subscribe(OnOverlayRequested ,Common.EventAggregator.Events.ThreadOption.UIThread);
        }

        public void Dispose()
        {
            mInfo.EventManager.GetEvent<Events.OverlayRequestEvent>().Unsubscribe(OnOverlayRequested);

            Items.ModifyCollection((collection) =>
            {
                ShowOverlay = false;

                foreach (var item in collection)
                {
                    item.Finished -= OnOverlayFinished;
                }

                collection.Clear();
            });
        }
        
        private void OnOverlayRequested(AbstractOverlayBaseVM control)
        {
            mInfo.ErrorHandlerFactory.Invoke(() =>
            {
                Items.ModifyCollection((collection) =>
                {
                    // The Finished handler is attached before the overlay is listed or activated,
                    // so an overlay that finishes during Activate is still removed.
                    control.Finished += OnOverlayFinished;

                    collection.Add(control);

                    RefreshIsTop(collection);

                    ShowOverlay = true;

                    // The add is reported at the last index, the position RefreshIsTop has just
                    // marked as top.
                    return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, control, collection.Count - 1);
                }, false);

                // Activation runs after the overlay is already listed and shown; if it throws,
                // HardCancel is called on that overlay before the exception goes back to the error
                // handler with the OverlayException location.
                try
                {
                    control.Activate();
                }
                catch (Exception)
                {
                    control.HardCancel();

                    throw;
                }
            }, ConditionLocations.OverlayException);
        }

        private void OnOverlayFinished(object? sender, EventArgs e)
        {
            Items.ModifyCollection((collection) =>
            {
                // A sender that is not an overlay view model changes nothing and yields no change
                // notification.
                var ctrl = sender as AbstractOverlayBaseVM;

                if (ctrl is object)
                {
                    ctrl.Finished -= OnOverlayFinished;

                    // The index is read before Remove because the remove notification must carry
                    // the position the overlay had.
                    var index = collection.IndexOf(ctrl);

                    var ctrlRemoved = collection.Remove(ctrl);

                    RefreshIsTop(collection);

                    ShowOverlay = collection.Count > 0;

                    // If the overlay was no longer in the list, no notification is returned,
                    // although the top flags and ShowOverlay are still refreshed.
                    if (ctrlRemoved == true)
                        return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, ctrl, index);
                }

                return null;
            }, false);
        }

        private void RefreshIsTop(IList<AbstractOverlayBaseVM> collection)
        {
            // With three items, indices 0 and 1 get false and index 2 gets true; an empty list is
            // left untouched.
            for (int i = 0; i < collection.Count; i++)
                collection[i].IsTop = i == collection.Count - 1;
        }

        public bool IsChanged { get => Items.Any(i => i.IsChanged); }

        private bool mShowOverlay = false;
        public bool ShowOverlay
        {
            get => mShowOverlay;
            private set
            {
                mShowOverlay = value;

                // DisableUnderlyingControls is set from a background task rather than inline;
                // while overlays show, it is true only if at least one of them disallows
                // click-through.
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    if (value == true)
                        DisableUnderlyingControls = Items.Any(i => i.AllowClickThrough == false);
                    else
                        DisableUnderlyingControls = false;
                });

                OnPropertyChanged(nameof(ShowOverlay));
            }
        }

        public bool IsOverlayShowing(AbstractOverlayBaseVM? ignoredOverlay = null)
        {
            // Without an ignored overlay this mirrors ShowOverlay; with one, only the other items
            // count, so a list holding just that overlay gives false.
            if (ignoredOverlay is null)
                return ShowOverlay;
            else
                return 0 < Items.Count(item => item != ignoredOverlay);
        }

        private bool mDisableUnderlyingControls;
        public bool DisableUnderlyingControls
        {
            get => mDisableUnderlyingControls;
            private set
            {
                mDisableUnderlyingControls = value;

                OnPropertyChanged(nameof(DisableUnderlyingControls));
            }
        }

        public void ClearAllOverlays(OverlayFinishTypes finishType = OverlayFinishTypes.FastFinish)
        {
            // Each listed overlay gets HardCancel with the same finish type, FastFinish by
            // default.
            foreach (var ctrl in Items)
            {
                ctrl.HardCancel(finishType);
            }
        }

        public List<AbstractOverlayBaseVM> GetChangedOverlays()
        {
            return Items.Where(i => i.IsChanged).ToList();
        }

        public ObservableCollectionRangeBase<AbstractOverlayBaseVM> Items { get; }
    }
}
