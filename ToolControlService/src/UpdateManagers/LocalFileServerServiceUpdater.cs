/*
 * Applies a local file server record through LocalFileServerUpdater. It supplies the base with a
 * LocalFileServerUpdateCallback on the same object and a LocalFileServer pending update keyed by
 * the record's Id.
 */
using System;
using Database;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class LocalFileServerServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfLocalFileServer mUpdate;
        public LocalFileServerServiceUpdater(WcfLocalFileServer update) : 
            base(new Database.UpdateManagers.LocalFileServerUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new LocalFileServerUpdateCallback(mUpdate);
        }

        /// <summary>
        /// The key is the server's Id. For example, server 3 yields (LocalFileServer, 3,
        /// updateTime).
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(
                ToolControlSystem.Enums.PendingUpdateTypes.LocalFileServer,
                mUpdate.Id,
                updateTime);
        }
    }
}
