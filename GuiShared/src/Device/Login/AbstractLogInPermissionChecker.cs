/*
 * Routes each valid badge scan either to a temporary scan handler or to the login check. The
 * constructor subscribes to three events, and Dispose removes the same subscriptions. Route
 * requests are kept in a list under mLockObject, and while any request is in the list the most
 * recently added one receives every scan and normal login is skipped. Otherwise a scan matching
 * the current employee's badge is ignored, and any other scan goes to the subclass
 * CheckLogInRequest, which calls BroadcastLogInEvent to publish LogInStartEvent for an employee it
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.EventAggregator.Events;
using GuiShared.Device.Employees;
using GuiShared.Events;
using ToolControlSystem.EventLog.Events.Device;
using ToolControlSystem.Wcf;
using UserScanSource = ToolControlSystem.Enums.UserScanSources;

namespace GuiShared.Device.Login
{
    /** 
        * The LogInPermissionChecker manages validation 
        * and broadcasting of user scans/login requests.  
        * 
        * The initial validation is generic, checking for system pause or 
        * other conditions a subclass may implement. 
        * Then we get the subclass requirements 
        * (unlocked device, new employee needing a tool, etc.)
        * for that tool and evaluate the request.
        */
    public abstract class AbstractLogInPermissionChecker
    {
        protected readonly IDeviceInfoBase mInfo;
        /// <summary>
        /// Ordered by registration; the last entry takes scans. An initial blocking request diverts
        /// scans from the start.
        /// </summary>
        readonly List<LogInScanRouteRequest> mRerouteRequestList = new List<LogInScanRouteRequest>();
        readonly object mLockObject = new object();

        protected AbstractLogInPermissionChecker(IDeviceInfoBase info,
            LogInScanRouteRequest initialBlockingRequest = null)
        {
            mInfo = info;

            if (initialBlockingRequest != null)
            {
                mRerouteRequestList.Add(initialBlockingRequest);
            }

            // Scans are handled on the UI thread.
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnLogInScanEvent, ThreadOption.UIThread,
                true);
            mInfo.EventManager.GetEvent<LogInScanRouteRequestEvent>()
                .Subscribe(OnLogInScanRouteRequestEvent, true);
            mInfo.EventManager.GetEvent<UserScanIgnoreEvent>().Subscribe(OnUserScanIgnoreEvent, true);
        }

        public void Dispose()
        {
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnLogInScanEvent);
            mInfo.EventManager.GetEvent<LogInScanRouteRequestEvent>().Unsubscribe(OnLogInScanRouteRequestEvent);
            mInfo.EventManager.GetEvent<UserScanIgnoreEvent>().Unsubscribe(OnUserScanIgnoreEvent);
        }

        void OnUserScanIgnoreEvent(bool ignoreScans)
        {
            // Uses the fixed id "ignore scans" with an empty callback, so while ignoring is on
            // every scan is swallowed and turning it off removes that same entry.
            OnLogInScanRouteRequestEvent(new LogInScanRouteRequest(ignoreScans, "ignore scans", "manual ignore",
                x => { }));
        }

        void OnLogInScanRouteRequestEvent(LogInScanRouteRequest routingRequest)
        {
            lock (mLockObject)
            {
                // Equality is by SubscriberId, so this removes any earlier request with the same
                // id; re-subscribing moves the id to the end with its new callback, and an
                // unsubscribe only removes it.
                mRerouteRequestList.Remove(routingRequest);
                if (routingRequest.IsSubscribing)
                {
                    mRerouteRequestList.Add(routingRequest);
                }
            }
        }

        void OnLogInScanEvent(UserScanData request)
        {
            if (!request.IsValidBadgeScanData(mInfo))
            {
                Common.Log.Write("Ignoring invalid badge scan data: " + request.LogInfo());
                return;
            }

            // Any active route request takes the scan even if it has no callback.
            if (HandleAlternateScanRouting(request))
            {
                return;
            }

            // A scan of the badge already logged in is ignored; only a different badge starts a
            // login check.
            BadgeMatchesEmployee(mInfo, mInfo.CurrentEmployee,
                request,
                () => Common.Log.Write("Credentials match current employee, ignoring log in attempt"),
                () => CheckLogInRequest(request));
        }

        protected abstract void CheckLogInRequest(UserScanData request);

        protected virtual void BroadcastLogInEvent(UserScanData request, WcfEmployee employee)
        {
            Common.Log.Write(
                $"Starting login for employee {employee.Id} ({employee.DisplayName})");

            mInfo.EventManager.GetEvent<LogInStartEvent>().Publish(employee);
        }

        bool HandleAlternateScanRouting(UserScanData request)
        {
            LogInScanRouteRequest requestHandler;

            lock (mLockObject)
            {
                // The lock covers only reading the last entry; the callback runs after it is
                // released.
                requestHandler = mRerouteRequestList.LastOrDefault();
            }

            if (requestHandler != null)
            {
                requestHandler.Callback?.Invoke(request);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the scanned value with the employee's badge, then with the temporary badge if
        /// there is one, ignoring case in both. Only one of the three callbacks runs, and any of
        /// them may be null.
        /// </summary>
        public static void BadgeMatchesEmployee(IDeviceInfoBase info, WcfEmployee employee,
            UserScanData scanData, Action matchCallback = null, Action noMatchCallback = null,
            Action invalidScanCallback = null)
        {
            if (!scanData.IsValidBadgeScanData(info))
            {
                Common.Log.Write(Common.Log.Type.ERROR,
                    "Invalid badge scan detected. An invalid scan shouldn't have made it this far. Check for code problems. " +
                    scanData.LogInfo());
                invalidScanCallback?.Invoke();
                return;
            }

            var scannedBadge = scanData.ScanValue;

            if (string.Equals(employee.Badge, scannedBadge, StringComparison.OrdinalIgnoreCase))
            {
                matchCallback?.Invoke();
            }
            else if (employee.TemporaryBadge != null &&
                     string.Equals(employee.TemporaryBadge.Badge, scannedBadge, StringComparison.OrdinalIgnoreCase))
            {
                matchCallback?.Invoke();
            }
            else
            {
                // Also used when the employee has no temporary badge and the main badge differs.
                noMatchCallback?.Invoke();
            }
        }
    }
}
