/*
 * Applies a list of master tool updates in one MasterToolUpdater through the shared base. The
 * primary callback carries the whole list, and no single pending update is produced.
 */
using System;
using System.Collections.Generic;
using Database;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class MasterToolServiceUpdater : AbstractServiceUpdater
    {
        readonly List<WcfMasterToolUpdate> mUpdateList;

        public MasterToolServiceUpdater(List<WcfMasterToolUpdate> updateList, ToolControlSystem.Interfaces.IUserDefinedFieldCacheProvider udfCache) : 
            base(new Database.UpdateManagers.MasterToolUpdater(updateList, null, udfCache, true))
        {
            mUpdateList = updateList;
        }

        /// <summary>
        /// The callback carries every master tool in the list, paired with an empty pending-update
        /// list.
        /// </summary>
        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new MasterToolsUpdateCallback(mUpdateList, new List<WcfPendingUpdate>(0));
        }

        /// <summary>
        /// Null because the list may hold many master tools and this hook returns one key only.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }
    }
}
