/*
 * Keeps the set of open admin channels and sends the same updates to all of them. One lock guards
 * every change to the list. Sending works on a copied array, so AddCallback calls happen outside
 * the lock, and channels added or removed during a send do not disturb the loop.
 */
using System.Collections.Generic;
using Common;
using ToolControlService.CallbackUpdates;

namespace ToolControlService.CallbackManagement
{
    public class AdminChannelList : IChannelListManager
    {
        #region Private Fields

        private List<ChannelManager> mChannelList = new List<ChannelManager>();
        private readonly object listLock = new object();

        #endregion Private Fields

        #region Public Methods

        public void AddChannel(ChannelManager channel)
        {
            lock (listLock)
            {
                mChannelList.Add(channel);
                Log.Write($"Channel count {mChannelList.Count}");
            }
        }

        public void RemoveChannel(ChannelManager channel)
        {
            lock (listLock)
            {
                mChannelList.Remove(channel);
                Log.Write($"Channel count {mChannelList.Count}");
            }
        }

        public void SendCallbacksToAllAdmins(IEnumerable<ICallbackUpdate> callbackUpdates)
        {
            // Snapshot taken under the lock; the enqueueing below runs outside it.
            var admins = GetSafeChannelArray();
            foreach (var admin in admins)
            {
                // The updates are enumerated once for each admin, so every admin gets them in the
                // same order. A lazily built sequence is rebuilt for each admin.
                foreach (ICallbackUpdate callbackUpdate in callbackUpdates)
                {
                    admin.AddCallback(callbackUpdate);
                }
            }
        }

        public bool Contains(ChannelManager channel)
        {
            return mChannelList.Contains(channel);
        }

        #endregion Public Methods


        private ChannelManager[] GetSafeChannelArray()
        {
            lock (listLock)
            {
                return mChannelList.ToArray();
            }
        }
    }
}
