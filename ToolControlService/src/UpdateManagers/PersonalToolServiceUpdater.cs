/*
 * Forwards a personal tool and its isDeleting flag to PersonalToolUpdater through the shared base.
 * It keeps no copy of the update, and both hooks return null, so it adds no callback or pending
 * update of its own.
 */
using System;
using Database;
using Database.Update;

using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
    public class PersonalToolServiceUpdater : AbstractServiceUpdater
    {
        public PersonalToolServiceUpdater(WcfPersonalTool update, bool isDeleting) : 
            base(new PersonalToolUpdater(update, isDeleting))
        {
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }
    }
}
