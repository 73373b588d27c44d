/*
 * Sends the device's pending compartment changes to the service and then deletes those pending
 * updates. If any compartment pending update carries the force-resync marker, one empty update for
 * a location is sent instead of the individual changes. Otherwise changed and deleted compartments
 * are sent together in one call. Any compartment the service returns with a different ID is then
 * remapped locally.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database;
using Database.Getters;
using Database.Update;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    public class CompartmentPendingUpdateHandler
    {
        /// <summary>
        /// UpdateId value that marks a pending update as a request for a full compartment resync
        /// rather than a change to a compartment number.
        /// </summary>
        private const int ForceCompartmentResync = -2;

        public static void Execute(DbConnection dbConnection, PendingUpdateDb pendingUpdateDb, IDeviceService service)
        {
            List<WcfCompartment> compartments = new WcfCompartmentGetter(dbConnection, null, null).GetAll();
            List<WcfPendingUpdate> compartmentPendingUpdates =
                pendingUpdateDb.GetListOfAll().Where(pu => pu.UpdateType == ToolControlSystem.Enums.PendingUpdateTypes.CompartmentInfo).ToList();

            // The location sent is taken from the first compartment pending update in the list,
            // which need not be the marker itself.
            if (compartmentPendingUpdates.Any(cpu => cpu.UpdateId == ForceCompartmentResync))
            {
                //send an empty update list with the force update flag to get a full wcf resync
                GuiShared.ServiceInterface.ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => service
                    .UpdateCompartment( new List<WcfCompartmentUpdate>() { new WcfCompartmentUpdate(compartmentPendingUpdates[0].LocationId) }));  

                
                //remove the pending update force update flag
                compartmentPendingUpdates.Where(pu => pu.UpdateId == ForceCompartmentResync).ToList()
                    .ForEach(pu => pendingUpdateDb.Delete(pu));
            }
            else
            {
                //update service with compartment updates
                List<WcfCompartmentUpdate> updates = compartments
                    .Where(c => compartmentPendingUpdates.Any(pu => pu.UpdateId == c.CompartmentNumber))
                    .Select(c => new WcfCompartmentUpdate(c)).ToList();

                //compartments that were deleted while the device was offline
                List<WcfCompartmentUpdate> deletes = compartmentPendingUpdates.Where(pu => compartments.All(c => c.CompartmentNumber != pu.UpdateId))
                    .Select(pu => new WcfCompartmentUpdate(pu.SecondaryId, pu.LocationId, CompartmentTypes.Tool, pu.UpdateId, isDeleting: true)).ToList();

                // Deletes are sent ahead of updates in one call. A pending update whose UpdateId
                // matches no local compartment number becomes a delete built from its SecondaryId
                // and LocationId. For example, pending ids 4 and 9 with only compartment 4 present
                // give an update for 4 and a delete for 9.
                List<WcfCompartmentUpdate> resultingUpdates = null;
                GuiShared.ServiceInterface.ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                {
                    resultingUpdates = service.UpdateCompartment(deletes.Concat(updates).ToList());
                });

                //re-map any updates that the service changed an id on
                List<WcfCompartmentSyncData> updatesToMap = resultingUpdates.Where(update => !update.IsDeleting)
                    .Select(update =>
                        new WcfCompartmentSyncData(update,
                            compartments.First(c => c.CompartmentNumber == update.CompartmentNumber).ID))
                    .Where(sync => sync.LocalCompartmentID != sync.Compartment.ID).ToList();

                // Returned non-deleting updates are paired with the local compartment of the same
                // number, and only pairs whose local ID differs from the service's ID are
                // remapped.
                if (updatesToMap.Count > 0)
                {
                    CompartmentDeviceRemapper remapper = new CompartmentDeviceRemapper(dbConnection);
                    updatesToMap.ForEach(remap => remapper.Remap(remap));
                }

                // All compartment pending updates are removed after the service call and any
                // remapping.
                compartmentPendingUpdates.ForEach(pu => pendingUpdateDb.Delete(pu));
            }
        }
    }
}
