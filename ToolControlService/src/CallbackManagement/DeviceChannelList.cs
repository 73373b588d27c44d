/*
 * Keeps the service's open device channels in a lock-guarded list and fans update work out to
 * them. Every reader takes a snapshot array under the lock and loops over it outside, so no call
 * into a channel runs while the lock is held, and adds or removes during a send leave the loop
 * undisturbed. Add and remove raise StatusChanged after the lock is released. Lookups by serial
 * number pick the channel added last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// The open device channels. A device may briefly hold two channels while its old one is
    /// still closing, so StatusChanged is raised after the list has changed.
    /// </summary>
    public class DeviceChannelList : IChannelListManager
    {
        #region Private Fields

        private readonly List<ChannelManagerDevice> mChannelList = new List<ChannelManagerDevice>();
        private readonly object listLock = new object();

        #endregion Private Fields

        #region Public Properties

        public event Action<DeviceListStatusChangeInfo> StatusChanged;

        /// <summary>
        /// Distinct collapses a device holding two channels to one serial number.
        /// </summary>
        public string[] SerialNumbersOnline => GetSafeChannelArray().Select(c => c.SerialNumber).Distinct().ToArray();

        public int[] LocationIdsOnline => GetSafeChannelArray().Select(c => c.LocationId).Distinct().ToArray();

        #endregion Public Properties

        #region Public Methods

        public void AddChannel(ChannelManager channel)
        {
            // The cast throws InvalidCastException for a channel that is not a
            // ChannelManagerDevice, before anything is added.
            var device = (ChannelManagerDevice)channel;
            lock (listLock)
            {
                mChannelList.Add(device);
                Log.Write($"Device channel count {mChannelList.Count}");
            }
            // Raised outside the lock, so handlers run without holding it.
            StatusChanged?.Invoke(new DeviceListStatusChangeInfo(new[] { device.SerialNumber }, true));
            // A null update queues nothing; it starts sending the pending updates of the device.
            device.AddCallback(null);
        }

        public void RemoveChannel(ChannelManager channel)
        {
            var device = (ChannelManagerDevice)channel;
            bool removed;
            lock (listLock)
            {
                // Remove drops only the first matching entry and returns false when the channel is
                // already gone, which suppresses a second StatusChanged.
                removed = mChannelList.Remove(device);
                Log.Write($"Device channel count {mChannelList.Count}");
            }
            if (removed)
            {
                StatusChanged?.Invoke(new DeviceListStatusChangeInfo(new[] { device.SerialNumber }, false));
            }
        }

        public void SendCallbacksToAllDevices(IEnumerable<ICallbackUpdate> callbackUpdates)
        {
            foreach (var device in GetSafeChannelArray())
            {
                // callbackUpdates is enumerated once per device, so a lazy sequence is
                // re-evaluated each time.
                foreach (ICallbackUpdate callbackUpdate in callbackUpdates)
                {
                    device.AddCallback(callbackUpdate);
                }
            }
        }

        public void SendPendingUpdatesToAllDevices()
        {
            foreach (var device in GetSafeChannelArray())
            {
                device.AddCallback(null);
            }
        }

        public void SendPendingUpdatesToDevice(string serialNumber)
        {
            foreach (var device in GetSafeChannelArray().Where(c => c.SerialNumber == serialNumber))
            {
                device.AddCallback(null);
            }
        }

        /// <summary>
        /// Runs the update on the newest channel of the device and waits for it.
        /// </summary>
        public void ExecuteCallbackOnDevice(string serialNumber, ICallbackUpdate callback)
        {
            // LastOrDefault takes the channel added most recently: with an old and a new channel
            // for one serial number, the new one gets the update.
            var device = GetSafeChannelArray().LastOrDefault(c => c.SerialNumber == serialNumber);
            if (device == null)
            {
                // With no channel for that serial number, the caller gets ToolNotConnected instead
                // of a dropped update.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ToolNotConnected, ConditionLocations.fCallbackService));
            }
            device.ExecuteCallback(callback);
        }

        #endregion Public Methods

        private ChannelManagerDevice[] GetSafeChannelArray()
        {
            lock (listLock)
            {
                return mChannelList.ToArray();
            }
        }
    }
}
