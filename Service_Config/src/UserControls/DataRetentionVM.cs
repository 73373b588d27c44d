/*
 * Backs the data retention screen: two switches for automatic cleanup and two manual purges, one
 * for event history and one for archive images, each removing data older than a chosen date. The
 * switches route every change through a confirmation overlay, and the new value is written to
 * Manager.Preferences only in that overlay's callback. The purges count what would go, ask the
 * user to confirm, then delete on a background task. IsProcessing is true while a purge runs, and
 * both purge commands stay disabled during that time.
 */
namespace Service_Config.UserControls
{
    using System;
    using System.Data.Common;
    using System.Windows.Input;
    using Common;
    using global::Database;
    using global::Database.Update;
    using GuiShared;
    using ToolControlGUI;
    using ToolControlGUI.Shared;
    using ToolControlOperations;
    using ToolControlService.FileManagement;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.LocalizedText;
    using GuiShared.ViewModels;

    public class DataRetentionVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        public ICommand EventLogPurge { get; }
        public ICommand ImagePurge { get; }

        public IServiceConfigScreenManager Manager { get; }

        /// <summary>
        /// The getter reads false while Preferences is null. The setter does not store the value
        /// straight away; the preference changes only after the user closes the restart-required
        /// message. The UI therefore shows the new state only when PreferencesChanged raises this
        /// property. Switching off, or switching on after a past acceptance, skips the data-loss
        /// warning. Switching on otherwise shows the warning first, and Cancel leaves the
        /// preference unchanged.
        /// </summary>
        public bool IsAutoClearHistoryEnabledIntercept
        {
            get => Manager.Preferences?.IsAutoClearHistoryEnabled ?? false;
            set
            {
                if (mEventDataLossWarningAlreadyAccepted || Manager.Preferences.IsAutoClearHistoryEnabled)
                {
                    new MessageOverlayVM(GUIStrings.ServiceRestartRequired, Manager, () => { Manager.Preferences.IsAutoClearHistoryEnabled = value; }).Launch();
                }
                else
                {
                    new DialogOverlayVM(GUIStrings.EnableAutomatedCleanupWarning, Manager, (result) =>
                    {
                        if (result)
                        {
                            new MessageOverlayVM(GUIStrings.ServiceRestartRequired, Manager, () => { Manager.Preferences.IsAutoClearHistoryEnabled = true; }).Launch();
                        }
                    }, GUIStrings.Continue, GUIStrings.Cancel, validationHandlerOverride: HandlerType.None).Launch();
                }
            }
        }

        /// <summary>
        /// Works the same way as the history switch, but drives IsAutoClearArchiveImagesEnabled and
        /// uses its own acceptance flag.
        /// </summary>
        public bool IsAutoClearArchiveImagesEnabledIntercept
        {
            get => Manager.Preferences?.IsAutoClearArchiveImagesEnabled ?? false;
            set
            {
                if (mImageDataLossWarningAlreadyAccepted || Manager.Preferences.IsAutoClearArchiveImagesEnabled)
                {
                    new MessageOverlayVM(GUIStrings.ServiceRestartRequired, Manager, () => { Manager.Preferences.IsAutoClearArchiveImagesEnabled = value; }).Launch();
                }
                else
                {
                    new DialogOverlayVM(GUIStrings.EnableAutomatedCleanupWarning, Manager, (result) =>
                    {
                        if (result)
                        {
                            new MessageOverlayVM(GUIStrings.ServiceRestartRequired, Manager, () => { Manager.Preferences.IsAutoClearArchiveImagesEnabled = true; }).Launch();
                        }
                    }, GUIStrings.Continue, GUIStrings.Cancel, validationHandlerOverride: HandlerType.None).Launch();
                }
            }
        }

        /// <summary>
        /// Both cut-off dates start six months before the moment this view model is created, in
        /// local time.
        /// </summary>
        public DateTime EventLogPurgeMaxDate { get; set; } = DateTime.Now.AddMonths(-6);
        public DateTime ImagePurgeMaxDate { get; set; } = DateTime.Now.AddMonths(-6);

        public DataRetentionVM(IServiceConfigScreenManager mgr)
        {
            Manager = mgr;

            EventLogPurge = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.SERVICE_CONFIG_ON_DATA_RETENTION_OVERLAY_EVENTLOGPURGE_COMMAND, HandlerType.All)
            {
                CanExecuteDelegate = (x) => EventLogPurgeCanExecute(),
                ExecuteDelegate = (x) => EventLogPurgeExecute()
            };

            ImagePurge = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.SERVICE_CONFIG_ON_DATA_RETENTION_OVERLAY_IMAGEPURGE_COMMAND, HandlerType.All)
            {
                CanExecuteDelegate = (x) => ImagePurgeCanExecute(),
                ExecuteDelegate = (x) => ImagePurgeExecute()
            };
        }

        private bool mIsProcessing;
        public bool IsProcessing
        {
            get { return mIsProcessing; }
            set
            {
                if (mIsProcessing != value)
                {
                    mIsProcessing = value;
                    OnPropertyChanged("IsProcessing");
                }
            }
        }
        
        private string mEventLogPurgeStatus;
        public string EventLogPurgeStatus
        {
            get { return mEventLogPurgeStatus; }
            set
            {
                mEventLogPurgeStatus = value;
                OnPropertyChanged(nameof(EventLogPurgeStatus));
            }
        }
        private bool EventLogPurgeCanExecute()
        {
            return !IsProcessing;
        }

        /// <summary>
        /// The local cut-off is turned into UTC once, and both the count query and the delete use
        /// that same value. The count runs before the dialog opens, so the confirmation can show
        /// the number. For example, if 1200 events are older than the date, the dialog reads
        /// "(Count = 1200)". If the count query fails inside the wrapper, numToDelete stays 0.
        /// </summary>
        private void EventLogPurgeExecute()
        {
            var maxDateUtc = EventLogPurgeMaxDate.ToUniversalTime();
            Log.Write("Requested History Delete for events older than: " + EventLogPurgeMaxDate.ToShortDateString());
            var numToDelete = 0;
            Action act1 = () =>
            {
                using (DbConnection conn = DalFactory.GetDbConnection(Manager.DbConnectionString))
                {
                    conn.Open();
                    EventLogDb mgr = new EventLogDb(conn, true);
                    numToDelete = mgr.GetCount(maxDateUtc);
                }
            };
            SqlErrorCatcher.SqlToToolControlWrapper(act1, ConditionLocations.SERVICE_CONFIG_ON_DATA_RETENTION_OVERLAY_GETCOUNT_FAILED);


            new DialogOverlayVM(
                GUIStrings.Delete + @": " + GUIStrings.History + @" < " + EventLogPurgeMaxDate.ToShortDateString() + $"{Environment.NewLine}({GUIStrings.Count} = {numToDelete})" + Environment.NewLine + GUIStrings.AreYouSure, Manager,
                ans =>
                {
                    if (ans)
                    {
                        // Setting IsProcessing inside the background task makes both CanExecute
                        // methods return false until the finally block clears it.
                        ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.SERVICE_CONFIG_ON_DATA_RETENTION_OVERLAY_EVENTLOGPURGE_COMMAND, Manager, () =>
                        {
                            try
                            {
                                Log.Write("Starting History Delete: " + EventLogPurgeMaxDate.ToShortDateString());
                                IsProcessing = true;
                                var numDeleted = 0;
                                Action act = () =>
                                {
                                    using (DbConnection conn = DalFactory.GetDbConnection(Manager.DbConnectionString))
                                    {
                                        conn.Open();
                                        EventLogDb mgr = new EventLogDb(conn, true);
                                        // The progress callback fires during deletion: it keeps
                                        // the running total for the final message and updates the
                                        // status text bound in the view.
                                        mgr.DeleteByMaxDate(maxDateUtc, nDeleted =>
                                        {
                                            numDeleted = nDeleted;
                                            EventLogPurgeStatus = $"{GUIStrings.Deleting}: {nDeleted}";
                                        });
                                    }
                                };
                                SqlErrorCatcher.SqlToToolControlWrapper(act, ConditionLocations.SERVICE_CONFIG_ON_DATA_RETENTION_OVERLAY_DELETEBYMAXDATE_FAILED);
                                Log.Write($"Completed: {numDeleted} logs deleted");
                                new MessageOverlayVM($"{GUIStrings.Success}: {GUIStrings.Deleted} ({numDeleted})", Manager).Launch();
                            }
                            finally
                            {
                                // In the finally block, the status text and the processing flag
                                // are reset even when the delete throws, so the purge buttons
                                // become usable again.
                                EventLogPurgeStatus = null;
                                IsProcessing = false;
                            }
                        });
                    }

                }, 0, false).Launch();
        }

        private string mImagePurgeStatus;
        public string ImagePurgeStatus
        {
            get { return mImagePurgeStatus; }
            set
            {
                mImagePurgeStatus = value;
                OnPropertyChanged(nameof(ImagePurgeStatus));
            }
        }
        private bool ImagePurgeCanExecute()
        {
            return !IsProcessing;
        }

        /// <summary>
        /// Both the confirmation and the deletion go through ArchiveImageDataRetention. A null file
        /// list ends the command with no dialog, and any messages come through the callbacks passed
        /// in. Unlike the event purge, nothing here resets IsProcessing; that happens in
        /// OnMessageCallback when the image manager reports that it has finished.
        /// </summary>
        private void ImagePurgeExecute()
        {
            var imageMgr = new ArchiveImageDataRetention(ImagePurgeMaxDate.ToUniversalTime(), nDeleted => { ImagePurgeStatus = $"{GUIStrings.Deleting}: {nDeleted}"; }, OnQuestionCallback, OnMessageCallback);

            var toDelete = imageMgr.GetFilesToDelete();
            if (toDelete == null)
            {
                return;
            }

            new DialogOverlayVM(GUIStrings.Delete + @": " + GUIStrings.ArchiveImage + @" < " + ImagePurgeMaxDate.ToShortDateString() + $"{Environment.NewLine}({GUIStrings.Count} = {toDelete.Count})" + Environment.NewLine + GUIStrings.AreYouSure, Manager,
                ans =>
                {
                    if (ans)
                    {
                        ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.SERVICE_CONFIG_ON_DATA_RETENTION_OVERLAY_IMAGEPURGE_COMMAND, Manager, () =>
                        {
                            Log.Write("Starting archive image Delete: " + ImagePurgeMaxDate.ToShortDateString());
                            IsProcessing = true;
                            imageMgr.DeleteImageFiles();
                        });
                    }

                }, 0, false).Launch();
        }

        /// <summary>
        /// Forwards a yes/no question from the image manager to a dialog overlay and passes the
        /// user's answer back to the waiting callback.
        /// </summary>
        private void OnQuestionCallback(string message, Action<bool> callback)
        {
            new DialogOverlayVM(message, Manager, (ans) =>
            {
                callback(ans);
            }).Launch();
        }

        /// <summary>
        /// Every message is shown to the user. Only a message flagged as finished clears the image
        /// status and ends the processing state, which re-enables both purge commands.
        /// </summary>
        private void OnMessageCallback(string message, Action callback, bool finished)
        {
            new MessageOverlayVM(message, Manager, callback).Launch();
            if (finished)
            {
                ImagePurgeStatus = null;
                IsProcessing = false;
            }
        }

        private bool mIsChanged;

        /// <summary>
        /// The event is raised only when the value actually changes, so repeated sets with the same
        /// value send no notifications.
        /// </summary>
        public bool IsChanged
        {
            get { return mIsChanged; }
            set
            {
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged("IsChanged");
                }
            }
        }

        private bool mEventDataLossWarningAlreadyAccepted;
        private bool mImageDataLossWarningAlreadyAccepted;

        /// <summary>
        /// A null property name means "all preferences changed" and refreshes both switches. Any
        /// other name refreshes only the switch bound to that preference.
        /// </summary>
        public void PreferencesChanged(string propertyName)
        {
            if (propertyName == null ||  propertyName == "IsAutoClearHistoryEnabled")
            {
                OnPropertyChanged("IsAutoClearHistoryEnabledIntercept");
            }

            if (propertyName == null ||  propertyName == "IsAutoClearArchiveImagesEnabled")
            {
                OnPropertyChanged("IsAutoClearArchiveImagesEnabledIntercept");
            }
        }
    }
}
