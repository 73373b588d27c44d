/*
 * Follows the AbstractGuiUpdater steps, in which GetUpdater builds a FileTransferRequestUpdater
 * and keeps it, and FireEvents publishes that updater's processed updates as an array.
 * InternalUpdateToService throws NotSupportedException, so only the local-database path applies to
 * this request.
 */
using System.Linq;
using Database.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    /// <summary>
    /// Queues a file transfer request in the local database and tells the service connection
    /// manager, which carries it out when connected.
    /// </summary>
    public class FileTransferGuiRequester : AbstractGuiUpdater
    {
        private readonly WcfFileTransferRequest mRequest;
        /// <summary>
        /// Set only by GetUpdater and read by FireEvents, so FireEvents throws
        /// NullReferenceException if it runs first.
        /// </summary>
        private FileTransferRequestUpdater mUpdater;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.FileTransferRequestDb;

        public FileTransferGuiRequester(WcfFileTransferRequest request)
        {
            mRequest = request;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            mUpdater = new FileTransferRequestUpdater(mRequest);
            return mUpdater;
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.FileTransferRequestUpdateEvent>().Publish(mUpdater.ProcessedUpdates.ToArray());
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            throw new System.NotSupportedException();
        }
    }
}
