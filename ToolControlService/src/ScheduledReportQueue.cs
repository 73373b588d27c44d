/*
 * Decides when scheduled reports are due, queues them, and turns each queued report into an
 * exported file that is emailed to its recipients. Refresh runs when the timer fires or a
 * report-updated event arrives. It reads all scheduled reports, enqueues those due within the next
 * 90 seconds, and rearms the one-shot timer for just before the next due time. Enqueuing asks a
 * throttler to run ProcessReportQueue, which drains the queue and builds, exports and sends each
 * report. mLastReportSendTime carries over between refreshes, so later searches start no earlier
 * than the latest time already queued.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common;
using Common.EventAggregator;
using Common.Timers;
using Database;
using Database.Getters;
using Database.Update;
using ToolControlOperations;
using ToolControlReports.Nodes;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlService {
    public class ScheduledReportQueue : IDisposable {

        /// <summary>
        /// Guards mReportQueue, which refreshes fill and ProcessReportQueue drains, possibly on
        /// different threads.
        /// </summary>
        private readonly object mReportQueueLockObject = new object();
        /// <summary>
        /// Serializes Refresh, so a timer-driven refresh and an event-driven one never compute the
        /// target or rearm the timer at the same time.
        /// </summary>
        private readonly object mRefreshLockObject = new object();

        private readonly IServiceInfo mInfo;
        private readonly Queue<WcfScheduledReport> mReportQueue;
        /// <summary>
        /// Latest due time already queued. It only moves forward and starts at construction time,
        /// so occurrences before the service started are never searched for.
        /// </summary>
        private DateTime mLastReportSendTime;
        /// <summary>
        /// Time the timer was last armed for, 10 seconds before the next due time, or null when no
        /// scheduled reports exist.
        /// </summary>
        private DateTime? mScheduledReportTime;

        private OneShotTimer mTimer;
        private Throttler mReportFlushThrottler;
        /// <summary>
        /// Constructor
        /// </summary>
        public ScheduledReportQueue(IServiceInfo serviceInfo) {
            Log.Write("SchdRpt: Initializing scheduled reporting queue.");
            mInfo = serviceInfo;
            mReportQueue = new Queue<WcfScheduledReport>();
            mLastReportSendTime = DateTime.UtcNow;
            // Calls Refresh when the timer fires; Refresh rearms the timer each time with the
            // interval to the new target.
            mTimer = new OneShotTimer(() => {
                Log.Write("SchdRpt: Timer expired");
                Refresh(null);
            }, 1000);

            // ProcessReportQueue is reached only through this throttler's RequestAction, which is
            // called after a refresh queues something.
            mReportFlushThrottler = new Throttler(ProcessReportQueue, 10);
            // The payload is a report id, but any update triggers a full re-read, so changed
            // schedules are picked up on the next refresh.
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.ScheduledReportUpdatedEvent>().Subscribe(OnScheduledReportUpdated, true);
            Log.Write("SchdRpt: Initialization of scheduled reporting queue complete.");
        }

        /// <summary>
        /// When a report has been updated
        /// </summary>
        public void OnScheduledReportUpdated(int id) {
            Log.Write($"SchdRpt: Update received {id}");
            // Refresh does database work, so it is handed to the thread pool instead of running on
            // the publisher's thread; the id is only logged.
            ThreadPool.QueueUserWorkItem(Refresh);
        }

        /// <summary>
        /// Refresh the queue
        /// </summary>
        /// <param name="threadContext"></param>
        private void Refresh(object threadContext) {
            Log.Write("SchdRpt: Waiting for refresh lock");
            lock (mRefreshLockObject) {
                Log.Write("SchdRpt: Refresh Lock taken");
                bool timerShouldBeRunning = true;
                ExceptionHelper.ExceptionEventLogHandler(ConditionLocations.ScheduledReportRepopulateQueue, mInfo.ServiceEventAggregator, () => {
                    // Searches from the earlier of the stored target and now. With a target of
                    // 12:00:00 and now 12:00:10 it uses 12:00:00, so a late firing does not skip
                    // the occurrence the timer was armed for. A future or missing target gives
                    // now.
                    DateTime scheduledTimeUtc = mScheduledReportTime.HasValue ? (mScheduledReportTime.Value > DateTime.UtcNow
                            ? DateTime.UtcNow
                            : mScheduledReportTime.Value)
                        : DateTime.UtcNow;
                    DateTime? result = CheckForPendingReports(scheduledTimeUtc);
                    if (result != null) {
                        // Wakes 10 seconds early; for example, a result of 12:05:00 arms the timer
                        // for 12:04:50.
                        mScheduledReportTime = result - TimeSpan.FromSeconds(10);
                        TimeSpan mTimerInterval = mScheduledReportTime.Value - DateTime.UtcNow;
                        // Capped at int.MaxValue milliseconds, about 24.8 days; a farther target
                        // just causes an earlier refresh that recomputes it.
                        int intervalMilliseconds = (int)Math.Min(int.MaxValue, mTimerInterval.TotalMilliseconds);
                        // A target that is already reached or passed, as when the result is under
                        // 10 seconds away, gets a 1-second delay instead of a zero or negative
                        // interval.
                        if (intervalMilliseconds <= 0) {
                            intervalMilliseconds = 1000;
                        }
                        Log.Write($"SchdRpt: Timer set for {intervalMilliseconds} millisecs ... target time = {mScheduledReportTime} (UTC)");
                        mTimer.Start(intervalMilliseconds);
                    }
                    else {
                        Log.Write("SchdRpt: No reports to schedule");
                        // Clearing the target makes the next refresh search from now; the timer is
                        // not rearmed here.
                        mScheduledReportTime = null;
                        timerShouldBeRunning = false;
                    }
                });
                // timerShouldBeRunning stays true unless the no-reports branch ran, so a stopped
                // timer here means it was not started above, as when the delegate ended early. A
                // retry is then set for 300000 ms, five minutes. A disposed, null timer yields
                // null, which is not equal to false, so this branch is skipped.
                if (mTimer?.Enabled == false && timerShouldBeRunning) {
                    mTimer.Start(300000);
                    Log.Write($"SchdRpt: Something went wrong. Try again in {mTimer.Interval} ms");
                }
            }
            Log.Write("SchdRpt: Finished refresh");
        }

        /// <summary>
        /// Check to see if there are reports that need to be sent.
        /// Add pending reports in the queue.
        /// </summary>
        /// <returns>Time of the next check</returns>
        private DateTime? CheckForPendingReports(DateTime scheduledTimeUtc) {
            //Get New Reports
            List<WcfScheduledReport> mReports;
            // Never searches before an occurrence that was already queued, so a refresh that
            // follows soon after a queueing does not look back over it.
            DateTime startTestingAtTimeUtc = mLastReportSendTime > scheduledTimeUtc
                ? mLastReportSendTime
                : scheduledTimeUtc;
            
            // All scheduled reports are read on every check, and the connection is closed before
            // any scheduling work begins.
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString)) {
                connection.Open();
                mReports = new WcfScheduledReportGetter(connection).GetAll();
            }
            if (mReports.Count == 0) {
                // Null tells Refresh to clear its target and leave the timer unarmed.
                return null;
            }
            
            // A reasonable time interval for the next check time is the current time plus 60 seconds.
            // We'll add an extra 30 seconds to try to catch any reports that are scheduled to run at that time that may not specify
            // the seconds for a better accurate report time.
            DateTime timeForNextQueueCheck = DateTime.UtcNow.AddSeconds(60 + 30);
            // Holds the minimum next due time over all reports, which becomes the return value.
            DateTime nextScheduledTimeCheck = DateTime.MaxValue;
            bool didAddToQueue = false;

            foreach (WcfScheduledReport report in mReports) {
                DateTime time = report.GetNextScheduledTime(startTestingAtTimeUtc);
                // A report due within the 90-second window is queued now, possibly up to 90
                // seconds before its time. At 12:00:00, a report due 12:01:00 is queued and one
                // due 13:00 is not.
                if (time < timeForNextQueueCheck) {
                    if (mLastReportSendTime < time) {
                        mLastReportSendTime = time;
                    }
                    
                    lock (mReportQueueLockObject) {
                        didAddToQueue = true;
                        mReportQueue.Enqueue(report);
                        Log.Write($"SchdRpt: Queue size increased to {mReportQueue.Count}");
                    }
                    // The queued occurrence no longer counts toward the next check, so its
                    // following occurrence after the window is used instead. In the example above,
                    // the 13:00 report could then set the minimum.
                    time = report.GetNextScheduledTime(timeForNextQueueCheck);
                }
                if (nextScheduledTimeCheck > time) {
                    nextScheduledTimeCheck = time;
                }
            }
            
            if (didAddToQueue) {
                // The null-conditional makes the flush request a no-op once Dispose has cleared
                // the throttler.
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(
                    () => { mReportFlushThrottler?.RequestAction(); });
            }
            
            return nextScheduledTimeCheck;
        }

        /// <summary>
        /// Process each report in the queue and create a PDF that will be emailed.
        /// </summary>
        private void ProcessReportQueue() {
            Log.Write("SchdRpt: Starting to process report queue");
            bool keepLooping = true;
            // keepLooping is cleared only when the queue is found empty, so the loop also drains
            // reports that a refresh enqueues while it runs.
            while (keepLooping) {
                ExceptionHelper.ExceptionEventLogHandler(ConditionLocations.ScheduledReportProcessingLoop,
                    mInfo.ServiceEventAggregator, () => {
                        //Get Report
                        WcfScheduledReport report;
                        lock (mReportQueueLockObject) {
                            if (mReportQueue.Count > 0) {
                                report = mReportQueue.Dequeue();
                                Log.Write($"SchdRpt: Queue size decreased to {mReportQueue.Count}");
                            }
                            else {
                                report = null;
                                keepLooping = false;
                            }
                        }
                        
                        //Process the report - scheduled reports MUST use their own DateTimeFormat and culture settings.
                        if (report != null) {
                            Log.Write("Scheduling report " + report.LogInfo());
                            // DateTimeFormat is used as a culture name for formatting, and
                            // Language as the UI culture for localized text. Both stay set on this
                            // thread after the report is done.
                            Thread.CurrentThread.CurrentCulture = new CultureInfo(report.DateTimeFormat);
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(report.Language.ToCultureString());
                            CreateScheduledReportFile(report);
                        }
                    });
            }
            Log.Write("SchdRpt: finished processing report queue");
        }

        /// <summary>
        /// Create the PDF
        /// </summary>
        private void CreateScheduledReportFile(WcfScheduledReport scheduledReport) {
            WcfReport report = null;
            ReportTypes reportStandardId;
            WcfLocation location;
            string customReportXml;
            int reportId;
            
            // Get Recipients - if there are none, then the report is worthless, so just quit.
            string[] emailAddresses = GetEmailAddresses(scheduledReport);
            // Recipients are resolved before any report work, so a report with no usable address
            // builds nothing and sends no email.
            if (emailAddresses.Length == 0) {
                Log.Write(Log.Type.ERROR, "SchdRpt: No recipients for scheduled report: " + scheduledReport.LogInfo());
                return;
            }
            try {
                //Get data
                using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString)) {
                    connection.Open();
                    // A standard id takes precedence. Otherwise the custom report is loaded by
                    // ReportCustomId; if both ids are null, .Value throws
                    // InvalidOperationException, which the general catch below wraps and emails.
                    if (scheduledReport.ReportStandardId.HasValue) {
                        reportStandardId = (ReportTypes)scheduledReport.ReportStandardId.Value;
                        customReportXml = null;
                        // For standard reports the enum's numeric value serves as reportId, which
                        // also prefixes the attachment file name.
                        reportId = (int) scheduledReport.ReportStandardId.Value;
                    }
                    else {
                        report = new WcfReportGetter(connection).GetByPrimaryKey(scheduledReport.ReportCustomId.Value);
                        reportStandardId = report.ReportType;
                        customReportXml = report.Data;
                        reportId = report.Id;
                    }
                    location = new WcfLocationGetter(connection).GetByPrimaryKey(scheduledReport.LocationId);
                }

                //Create Report
                WcfReportRequestData reportData = new WcfReportRequestData(reportStandardId, mInfo.DbConnectionString,
                    scheduledReport.DateTimeFormat, scheduledReport.TimeZoneId, scheduledReport.LocationId,
                    customReportXml, reportId);
                // Only custom reports carry a node tree, deserialized from the XML passed into the
                // request data.
                ReportTreeNode customReportTreeNode = scheduledReport.ReportCustomId != null
                    ? ToolControlReports.AbstractReport.DataContractDeserializeReportNodes(reportData.ReportXmlString)
                    : null;
                ToolControlReports.AbstractReport scheduledReportObject =
                    ToolControlReports.ReportFactory.CreateReport(reportData, customReportTreeNode);
                List<ToolControlReports.ReportHeader> reportHeaders =
                    scheduledReportObject.GetReportHeaders(false, false, out _);
                List<string[]> reportRows = scheduledReportObject.GetReportData(reportHeaders, reportData);
                // Columns flagged NotForDisplay are fetched but not shown, and the exporter
                // further drops columns flagged ReportHideColumn.
                List<ToolControlReports.ReportHeader> visibleHeaders = reportHeaders.Where(x => !x.NotForDisplay).ToList();
                
                ToolControlReports.ReportPostProcessing.SpecialColumnsPostProcessing(reportRows, visibleHeaders, null, mInfo.DbConnectionString);
                // The file name is the report id, a dash, the current local tick count and the
                // attachment type's extension; report 12 becomes "12-<ticks>" followed by that
                // extension.
                var destFile = new FileTypesLocator(new WcfFileTransferRequest() {
                    Type = FileTypes.ReportAttachment,
                    FileName = $"{reportId}-{DateTime.Now.Ticks}" + scheduledReport.AttachmentType.GetDefaultExtension()
                }, null, false);
                destFile.CreateDirectoryIfDoesNotExist();
                string filepath = destFile.FullPath;
                // The title is the custom report's stored name when one was loaded, otherwise the
                // report object's name. Subtitles use the schedule's location and its time zone.
                ToolControlReports.ReportFactory.ExporterFactory(
                    scheduledReport.AttachmentType,
                    report?.Name ?? scheduledReportObject.Name,
                    ToolControlReports.FormatHelper.ExportSubTitlesGetter(scheduledReportObject, location, null, null, TimeZoneInfo.FindSystemTimeZoneById(scheduledReport.TimeZoneId)),
                visibleHeaders.Where(h => !h.ReportHideColumn).Select(v => (v.Name, v.GetLocalizedName())).ToList(),
                    reportRows,
                    null).Execute(filepath, false);

                // TXT attachments put the file's indented text in the body; other types reuse the
                // description in place of that text.
                if(scheduledReport.AttachmentType == ReportAttachmentTypes.Txt) {
                    // Emailer will assign a file name based on the attachment type, but it's not doing a good job 
                    // of naming a TXT attachment, so we'll just put the plain text into the body of the email.
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, ReadAttachment(filepath), emailAddresses, filepath, true, true);
                } else {
                    //Send Email
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, scheduledReport.Description,
                        emailAddresses, filepath, true);
                }
            }
            catch (ToolControlException e) {
                try {
                    // ?? binds more loosely than +, so a null message falls back to the whole
                    // concatenated localized text.
                    string text = e.Message ?? GUIStrings.ScheduleReport + ": " + GUIStrings.ErrorAtService;
                    Log.Write(text);
                    // Recipients are told of the failure. A failure to send is only logged, so the
                    // original exception is still rethrown.
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, text, emailAddresses);
                }
                catch (Exception ex) {
                    Log.Write(ex);
                }
                throw;
            }
            catch (Exception ex) {
                // Any other failure is wrapped as a warning condition that carries the original
                // message and exception; recipients are emailed before it is thrown.
                ToolControlException tce = new ToolControlException(new ConditionInfo(ConditionCodes.Warning, ConditionLocations.ScheduledReportException, ex.Message), ex);
                try {
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, tce.Message, emailAddresses);
                }
                catch (Exception exTwo) {
                    Log.Write(exTwo);
                }
                throw tce;
            }
        }
        
        /// <summary>
        /// We need to build the final array of email addresses from either the destination employee in a report, or
        /// based on the group tied to a report, depending on which is valid. The destination employee takes preference
        /// over the destination group.
        /// </summary>
        /// <returns>Non-empty email addresses of the recipients</returns>
        private string[] GetEmailAddresses(WcfScheduledReport report) {
            List<string> emailAddresses = new List<string>();
            
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString)) {
                connection.Open();
                // An employee destination takes precedence. With neither id set the list stays
                // empty, and the caller then skips the report.
                if (report.DestEmployeeId.HasValue) {
                    var employeeDb = new EmployeeDb(connection, true);
                    var employee = employeeDb.GetById(report.DestEmployeeId.Value);
                    emailAddresses.Add(employee.Email);
                }
                else if (report.DestGroupId.HasValue) {
                    // Replaces the list with the group's addresses as the query returns them.
                    emailAddresses = new EmployeesGroupsDb(connection).GetEmployeeEmailsForGroup(report.DestGroupId.Value);
                }
            }

            // Since none of these values are nullable, we need to ensure that we don't process empty strings
            return emailAddresses.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
        }

        private string ReadAttachment(string attachmentPath) {

            // A missing file yields an empty body rather than an exception.
            if(!File.Exists(attachmentPath)) {
                return string.Empty;
            }

            var mailBody = new StringBuilder();
            using (StreamReader sr = new StreamReader(attachmentPath)) {
                string line;
                // For example, the line "Tool\tQty" becomes "  Tool\tQty\n".
                while ((line = sr.ReadLine()) != null) {
                    // Start every line with two spaces for indentation. Improves readability, plus we're going to start lines with a tab character (\t),
                    // which jacks up the formatting of the email body.
                    mailBody.Append("  ");

                    // Just adding \n instead of Environment.NewLine, because that's what the Windows service is running on. (At least 
                    // in a web farm scenario.
                    mailBody.Append(line);
                    mailBody.Append("\n");
                }
            }
            return mailBody.ToString();
        }

        #region IDisposable members

        public void Dispose() {
            // Unsubscribing first stops new event-driven refreshes. The timer and throttler are
            // then disposed and nulled, and the null checks in Refresh and CheckForPendingReports
            // test for that.
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.ScheduledReportUpdatedEvent>().Unsubscribe(OnScheduledReportUpdated);
            mTimer?.Dispose();
            mTimer = null;
            mReportFlushThrottler?.Dispose();
            mReportFlushThrottler = null;
        }

        #endregion
    }
}
