using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlOperations;
using ToolControlService.CallbackManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.ToolCribSeatManagement
{
    /// <summary>
    /// Caps the number of concurrent tool crib seats at the licensed count. The list is guarded by
    /// one lock, and seats whose admin channel has closed are dropped lazily.
    /// </summary>
    public class ToolCribSeatManager
    {
        private readonly AdminChannelList mChannelList;
        private readonly object mLockObject = new object();
        private readonly List<IToolCribSeat> mActiveSeats = new List<IToolCribSeat>();

        public ToolCribSeatManager(AdminChannelList channelList)
        {
            mChannelList = channelList;
        }

        public void RequestSeat(IToolCribSeat seat)
        {
            // The license is read before taking the lock, so a license change during the call is
            // not seen.
            var licenseInfo = LicenseValidator.GetCurrent(false);
            if (licenseInfo == null)
            {
                // Throw with no internal ARM messages if the license isn't installed or no longer valid
                var fault = new ConditionInfo(ConditionCodes.NoValidLicense, ConditionLocations.TrackingToolCribSeatManager);
                throw new ToolControlException(fault);
            }

            lock (mLockObject)
            {
                // Clean up inactive seats - should only actually have one - the one
                //  requesting the seat - but its channel may have been closed/aborted
                RefreshSeatList(seat);

                // See if we are already to the limit
                if (licenseInfo.NumberOfToolCribSeats <= mActiveSeats.Count)
                { 
                    var fault = new ConditionInfo(ConditionCodes.SeatInUse, ConditionLocations.TrackingToolCribSeatManager);
                    throw new ToolControlException(fault);
                }

                mActiveSeats.Add(seat);
                Log.Write($"Added seat {mActiveSeats.Count} out of {licenseInfo.NumberOfToolCribSeats}");
            }
        }

        public void RemoveSeat(IToolCribSeat seat)
        {
            lock (mLockObject)
            {
                // Removing a seat that is not in the list does nothing.
                mActiveSeats.Remove(seat);
                Log.Write($"Removing seat ... Remaining active seats = {mActiveSeats.Count}");
            }
        }

        // Log any change in the seat map
        private void RefreshSeatList(IToolCribSeat seat)
        {
            var originalCount = mActiveSeats.Count;
            mActiveSeats.RemoveAll(s => !mChannelList.Contains(s.AdminChannel));

            // If the caller is in the active map - remove it because they are trying to
            //  overwrite the existing one
            if (seat != null)
            {
                // A repeat request on the same channel replaces the old seat, so one channel never
                // holds two.
                mActiveSeats.RemoveAll(s => s.AdminChannel == seat.AdminChannel);
            }


            if (originalCount != mActiveSeats.Count)
            {
                Log.Write($"Removed {originalCount - mActiveSeats.Count} inactive seats");
            }
        }
    }
}
