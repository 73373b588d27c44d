/*
 * Describes a request to receive, or stop receiving, badge scans in place of normal login. Two
 * requests are equal when their SubscriberIds match, so the callback and the subscribe flag play
 * no part in list lookups or removal.
 */
using System;

namespace GuiShared.Device.Login
{
    public class LogInScanRouteRequest
    {
        public string SubscriberId { get; }
        public bool IsSubscribing { get; }
        public Action<UserScanData> Callback { get; }
        public string Description { get; }

        public LogInScanRouteRequest(bool isSubscribing, string id,
            string description, Action<UserScanData> onScanCallback = null)
        {
            IsSubscribing = isSubscribing;
            SubscriberId = id;
            Description = description;
            Callback = onScanCallback;
        }

        public override bool Equals(object obj)
        {
            var other = obj as LogInScanRouteRequest;
            if (other == null)
            {
                return false;
            }

            return other.SubscriberId == SubscriberId;
        }

        public override int GetHashCode()
        {
            // Hashing reads SubscriberId directly, so it must not be null.
            return SubscriberId.GetHashCode();
        }
    }
}
