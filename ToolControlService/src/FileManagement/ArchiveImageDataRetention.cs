using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using FT = ToolControlSystem.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlService.FileManagement
{
    /// <summary>
    /// Deletes archive image files older than a cutoff. User prompts and messages go through
    /// callbacks whose continuations resume the run, so one deletion can span several callback
    /// round-trips.
    /// </summary>
    public class ArchiveImageDataRetention
    {
        /// <summary>
        /// File data
        /// </summary>
        public class ArchiveImageData
        {
            public FileInfo Fi { get; private set; }
            public DateTime? FileDate { get; private set; }
            public ArchiveImageData(FileInfo fi, DateTime? fileDate)
            {
                Fi = fi;
                FileDate = fileDate;
            }
        }

        /// <summary>
        /// Our copy of the files: we want to get the complete list and store it first so that
        /// we can't iterate it while we are changing it.
        /// </summary>
        private Queue<ArchiveImageData> mFilesToDelete;

        /// <summary>
        /// The date to delete any older files
        /// </summary>
        private readonly DateTime mDeleteTime;

        /// <summary>
        /// The callback for status update of the displayed counter
        /// </summary>
        private readonly Action<int> mUpdateCallback;

        /// <summary>
        /// callback for a question to the user
        /// </summary>
        private readonly Action<string, Action<bool>> mQuestionCallback;

        /// <summary>
        /// callback for a message to the user
        /// </summary>
        private readonly Action<string, Action, bool> mMessageCallback;

        /// <summary>
        /// The number of files deleted.
        /// </summary>
        private int mNumDeleted;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deleteTime">the most recent time for archive data to be deleted</param>
        /// <param name="updateCallback">callback for updates (for UI or logging)</param>
        /// <param name="questionCallback">callback for questions to the user</param>
        /// <param name="messageCallback">callback for messages to the user</param>
        public ArchiveImageDataRetention(DateTime deleteTime, Action<int> updateCallback,
                                         Action<string, Action<bool>> questionCallback, Action<string, Action, bool> messageCallback)
        {
            mDeleteTime = deleteTime;
            mUpdateCallback = updateCallback;
            mQuestionCallback = questionCallback;
            mMessageCallback = messageCallback;
        }

        /// <summary>
        /// Constructor for automated delete of files: no callbacks needed
        /// </summary>
        /// <param name="deleteTime">the most recent time for archive data files to be deleted</param>
        public ArchiveImageDataRetention(DateTime deleteTime)
        {
            mDeleteTime = deleteTime;
            // The automated constructor answers every prompt with "no" and skips messages, so
            // undated files are never deleted and a failed delete is retried through the message
            // continuation.
            mUpdateCallback = x => { }; // no update callback
            mQuestionCallback = SilentQuestionCallback;
            mMessageCallback = SilentMessageCallback;
        }

        /// <summary>
        /// A question callback that doesn't do anything: used when we don't want to display a question
        /// but we need the callback to run anyway
        /// </summary>
        /// <param name="_">question (unused)</param>
        /// <param name="callback">the callback to call after another thread delay</param>
        private void SilentQuestionCallback(string _, Action<bool> callback)
        {
            if (callback!=null)
            {
                // The answer is delivered on another thread, after this call returns.
                // DeleteImageFiles has already returned by then, so the restart runs as a new call
                // and not as a deeper recursion.
                Task.Run(() => {
                    callback(false);
                });
            }
        }

        /// <summary>
        /// A message callback that doesn't do anything: used when we don't want to display a message
        /// but we need the callback to run anyway
        /// </summary>
        /// <param name="_">message (unused)</param>
        /// <param name="callback">the callback to call after another thread delay</param>
        /// <param name="__">whether the message is success or not (unused)</param>
        private void SilentMessageCallback(string _, Action callback, bool __)
        {
            if (callback != null)
            {
                Task.Run(callback);
            }
        }

        /// <summary>
        /// Gets all the archive image files on disk older than mDeleteTime or without a date in their name
        /// </summary>
        public List<ArchiveImageData> GetFilesToDelete()
        {
            try
            {
                List<ArchiveImageData> fileList = FT.ArchiveImageFileOps.GetAllArchiveImageNames()
                                                                     .Select(x => {
                                                                         var fi = new FileInfo(x);
                                                                         var date = FT.ArchiveImageFileOps.GetDateFromArchiveImageFileName(fi.Name);
                                                                         return new ArchiveImageData(fi, date);
                                                                     })
                                                                     .Where(x => x.FileDate == null || x.FileDate < mDeleteTime)
                                                                     .ToList();
                // The queue is a snapshot, so deleting files and directories does not disturb the
                // enumeration. Later calls to DeleteImageFiles resume from this queue instead of
                // rescanning.
                mFilesToDelete = new Queue<ArchiveImageData>(fileList);
                return fileList;
            }
            catch(IOException ioe)
            {
                if (ioe is FileNotFoundException || ioe is DirectoryNotFoundException)
                {
                    Common.Log.Write(ioe.Message);
                    mMessageCallback(GUIStrings.Error + ": " + GUIStrings.Directory + " " + GUIStrings.NotDefined, null, true);
                }
                else if (ioe is PathTooLongException)
                {
                    Common.Log.Write(ioe.Message);
                    mMessageCallback(GUIStrings.Error + ": " + GUIStrings.Directory + " " + GUIStrings.PathTooLong, null, true);
                }
                else
                {
                    Common.Log.Write(ioe);
                    mMessageCallback(GUIStrings.Error + ": " + GUIStrings.FileServerPath + " " + GUIStrings.NotAvailable, null, true);
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                Common.Log.Write(uae);
                mMessageCallback(GUIStrings.Error + ": " + GUIStrings.FileServerPath + " " + GUIStrings.NotAvailable, null, true);
            }
            catch (Exception ex)
            {
                var ci = new ConditionInfo(ConditionCodes.ERROR, ConditionLocations.DATA_RETENTION_GET_FILES, ex.Message);
                Common.Log.Write(Common.Log.Type.ERROR, String.Format("{0}: {1}", ci.DevInfo(), ex));
                mMessageCallback(ci.DevInfo() ?? "", null, true);
            }
            // Null means the scan failed and the user was already told. An empty list means there
            // was nothing to delete.
            return null;
        }

        /// <summary>
        /// Deletes all the archive image files on disk older than mDeleteTime, sending updates to the callbacks
        /// </summary>
        public void DeleteImageFiles()
        {
            // The first call builds the queue. Calls that resume after a prompt or message reuse
            // the remaining queue.
            if (mFilesToDelete == null && GetFilesToDelete() == null)
                return;

            while (mFilesToDelete.Count > 0)
            {
                var fileInfo = mFilesToDelete.Dequeue();
                var fi = fileInfo.Fi;
                if (fileInfo.FileDate == null)
                {
                    // The run stops here and continues only when the question callback answers.
                    // The dequeued file is then deleted or skipped in OnDeleteFileAnyway.
                    mQuestionCallback(fi.Name + ": " + GUIStrings.DeleteNonImageFile, ans => OnDeleteFileAnyway(ans, fi));
                    return;
                }
                // A failed delete stops the loop. Its message or question callback restarts
                // DeleteImageFiles, so a file that stays in use keeps being reported one file at a
                // time.
                if (!DeleteFile(fi))
                    return;
            }

            // clean up all the empty directories
            var errors = CleanUpEmptyDirs();
            if (errors.Count > 0)
            {
                // The files themselves were deleted, so errors about empty directories are
                // reported as a warning and still lead to OnSuccess.
                StringBuilder msg = new StringBuilder(GUIStrings.Warning + ", " + GUIStrings.UnableToDeleteEmptyDirs + ":");
                AddExceptionToErrorMessage(msg, errors[0]);
                foreach (var ex in errors.Skip(1))
                {
                    msg.Append(", ");
                    AddExceptionToErrorMessage(msg, ex);
                }
                // only partial failure
                mMessageCallback(msg.ToString(), OnSuccess, false);
            }
            else
            {
                OnSuccess();
            }
        }

        /// <summary>
        /// deletes the specified file
        /// </summary>
        /// <param name="fi">the file to delete</param>
        /// <returns>true if successful; false otherwise</returns>
        private bool DeleteFile(FileInfo fi)
        {
            try
            {
                fi.Delete();
                mNumDeleted++;
                mUpdateCallback(mNumDeleted);
                return true;
            }
            // In the case that the directory is no longer on the server, stop the process.
            // If simply "locked", we will get an IOException and will continue the process.
            catch (DirectoryNotFoundException dex)
            {
                Common.Log.Write(dex);
                // The file has already been dequeued, so retrying through DeleteImageFiles moves
                // on to the next file and does not try this one again.
                mMessageCallback(fi.Name + ": " + GUIStrings.DirectoryNotFound, DeleteImageFiles, false);
            }
            catch (IOException ioe)
            {
                Common.Log.Write(ioe);
                mMessageCallback(fi.Name + ": " + GUIStrings.FileInUse, DeleteImageFiles, false);
            }
            catch (UnauthorizedAccessException uae)
            {
                Common.Log.Write(uae);
                // For a read-only file, answering yes clears the read-only flag and deletes it.
                // Answering no skips it.
                mQuestionCallback(fi.Name + ": " + GUIStrings.ReadOnly, ans => OnDeleteFileAnyway(ans, fi));
            }
            return false;
        }

        /// <summary>
        /// the callback for when the user answers the question for no date in the file name
        /// </summary>
        /// <param name="answer">the user's answer</param>
        /// <param name="fi">the fileinfo object representing the file to be deleted</param>
        private void OnDeleteFileAnyway(bool answer, FileInfo fi)
        {
            // if answer is no, just go to next file, otherwise delete
            if (answer)
            {
                // make sure it is not read-only
                try
                {
                    fi.IsReadOnly = false;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Common.Log.Write(ex);
                    mMessageCallback(fi.Name + ": " + GUIStrings.NotAvailable, DeleteImageFiles, false);
                    return;
                }
                // A second failure has already started its own callback, so carrying on here would
                // start two runs at once.
                if (!DeleteFile(fi))
                    return;
            }
            DeleteImageFiles();
        }

        /// <summary>
        /// success callback
        /// </summary>
        private void OnSuccess()
        {
            Common.Log.Write(string.Format("Completed removal of {0} archive image files", mNumDeleted));
            mMessageCallback(String.Format("{0}: {1} ({2})", GUIStrings.Success, GUIStrings.Deleted, mNumDeleted), null, true);
            // Resetting the count and queue lets the next DeleteImageFiles call scan the disk
            // again from zero.
            mNumDeleted = 0;
            mFilesToDelete = null;
        }

        /// <summary>
        /// recursive method that cleans up all empty directories
        /// </summary>
        /// <param name="errors">the current list of errors</param>
        private List<Exception> CleanUpEmptyDirs(List<Exception> errors = null, string path = null)
        {
            // Only one error is kept for each exception category, so the warning names each kind
            // of problem at most once.
            if (errors == null)
            {
                errors = new List<Exception>();
            }
            try
            {
                // When path is null, the scan starts at the archive image root. That root is
                // itself never deleted, only its subdirectories.
                foreach (string dir in Directory.GetDirectories(path ?? new FT.FileTypesLocator(FileTypes.DEVICE_ARCHIVE_IMAGES, false).Directory))
                {
                    // Children are handled first, so a chain of nested empty folders collapses in
                    // a single pass from the bottom up.
                    CleanUpEmptyDirs(errors, dir);
                    if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                    {
                        Directory.Delete(dir);
                    }
                }
            }
            catch(IOException ioe)
            {
                Common.Log.Write(ioe);
                if (ioe is FileNotFoundException)
                {
                    if (errors.Where(x => x is FileNotFoundException).FirstOrDefault() == null)
                    {
                        errors.Add(ioe);
                    }
                }
                else if (ioe is DirectoryNotFoundException)
                {
                    if (errors.Where(x => x is DirectoryNotFoundException).FirstOrDefault() == null)
                    {
                        errors.Add(ioe);
                    }
                }
                else if (ioe is PathTooLongException)
                {
                    if (errors.Where(x => x is PathTooLongException).FirstOrDefault() == null)
                    {
                        errors.Add(ioe);
                    }
                }
                else
                {
                    // This adds an error only when the list is still empty, so a general IO error
                    // is dropped once any earlier error has been recorded.
                    if (errors.Where(x => x != null).FirstOrDefault() == null)
                    {
                        errors.Add(ioe);
                    }
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                Common.Log.Write(uae);
                if (errors.Where(x => x is UnauthorizedAccessException).FirstOrDefault() == null)
                {
                    errors.Add(uae);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex);
                if (errors.Where(x => x != null).FirstOrDefault() == null)
                {
                    errors.Add(ex);
                }
            }
            return errors;
        }

        /// <summary>
        /// Adds user-friendly text to the error stringbuilder for the specified exception
        /// </summary>
        private void AddExceptionToErrorMessage(StringBuilder msg, Exception ex)
        {
            if (ex is FileNotFoundException)
            {
                msg.Append(GUIStrings.Files + " " + GUIStrings.NotDefined);
            }
            else if (ex is DirectoryNotFoundException)
            {
                msg.Append(GUIStrings.Directory + " " + GUIStrings.NotDefined);
            }
            else if (ex is PathTooLongException)
            {
                msg.Append(GUIStrings.Directory + " " + GUIStrings.PathTooLong);
            }
            else if (ex is UnauthorizedAccessException)
            {
                msg.Append(GUIStrings.Directory + " " + GUIStrings.ReadOnly);
            }
            else
            {
                msg.Append(GUIStrings.FileServerPath + " " + GUIStrings.NotAvailable);
            }
        }
    }
}
