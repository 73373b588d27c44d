/*
 * Applies a location change. When the location is being deactivated and its type requires it,
 * every descendant location is deactivated too. GetSubUpdates loads the descendants once and
 * caches them, so whichever of Validate or ManageUpdate runs first reads the database and the
 * other reuses that list. ManageUpdate applies the descendants first, deepest first, each through
 * its own LocationUpdater, then the location itself unless OperateOnSubLocationsOnly is set.
 * mCurrentUpdate records the entry being applied, and GetPrimaryCallback and GetPendingUpdate
 * build their results from whichever entry was set last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database;
using Database.ChangeLogging;
using Database.Update;
using Database.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using Database.Getters;
using ToolControlSystem.Interfaces;
using Database.Validators;

namespace ToolControlService.UpdateManagers
{
    public class LocationServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfLocationUpdate mUpdate;
        /// <summary>
        /// Null means not loaded yet; an empty list means loaded with no descendants to cascade to.
        /// </summary>
        List<WcfLocationUpdate> mSubUpdates = null;
        readonly IUserDefinedFieldCacheProvider mUdfCache;
        private WcfLocationUpdate mCurrentUpdate;

        public LocationServiceUpdater(WcfLocationUpdate update, IUserDefinedFieldCacheProvider udfCache) : 
            base(new Database.UpdateManagers.LocationUpdater(update, true, udfCache, false))
        {
            mUpdate = update;
            mUdfCache = udfCache;
        }

        List<WcfLocationUpdate> GetSubUpdates(System.Data.Common.DbConnection dbconnection)
        {
            if (mSubUpdates == null)
            {
                List<WcfLocationUpdate> subUpdates = null;
                // A null Location counts as not deactivated, because of the ?. and the ?? false.
                if ((mUpdate.Location?.Deactivated ?? false) && DoesDeactivatingLocationTypeRequireSubTypeUpdates(mUpdate.Location.LocationType))
                {
                    var getter = new WcfLocationGetter(dbconnection);
                    // Descending depth puts leaves before their parents, which fixes the order in
                    // which ManageUpdate applies them.
                    var locations = getter.FilterByAncestorLocationIdOrderedByDescDepth(mUpdate.Location.Id);
                    // The loaded rows are changed in place to deactivated before being wrapped as
                    // updates.
                    locations.ForEach(loc => loc.Deactivated = true);
                    subUpdates = locations.Select(loc => new WcfLocationUpdate { Location = loc }).ToList();
                }

                mSubUpdates = subUpdates ?? new List<WcfLocationUpdate>();
            }

            return mSubUpdates;
        }

        /// <summary>
        /// Any type not listed throws NotImplementedException, so a new LocationTypes member must
        /// be added to one of these groups.
        /// </summary>
        public static bool DoesDeactivatingLocationTypeRequireSubTypeUpdates(LocationTypes locType)
        {
            switch (locType)
            {
                case LocationTypes.CalibrationStation:
                case LocationTypes.Device:
                case LocationTypes.Set:
                    return true;

                case LocationTypes.Group:
                case LocationTypes.GroupTemplate:
                case LocationTypes.Pocket:
                case LocationTypes.ReportsTemplate:
                case LocationTypes.Rfid:
                case LocationTypes.StorageArea:
                case LocationTypes.StorageAreaTemplate:
                    return false;
            }
            throw new NotImplementedException(locType.ToString());
        }

        public override List<ValidationError> Validate(LogInfo logInfo)
        {
            // With OperateOnSubLocationsOnly set, the root's own validation is skipped, matching
            // ManageUpdate, which then skips the root too.
            var errors = mUpdate.OperateOnSubLocationsOnly ? new List<ValidationError>() : base.Validate(logInfo);

            // The flag is true only when the root is being deactivated and its type IsDevice; the
            // same flag is passed for every descendant.
            var subErrors = GetSubUpdates(logInfo.DbConnection).SelectMany(u => 
                WcfLocationUpdateValidator.Validate(u, logInfo.DbConnection, (mUpdate.Location?.Deactivated ?? false) && mUpdate.Location.LocationType.IsDevice())
                );
            errors.AddRange(subErrors);                
            return errors;
        }

        public override void ManageUpdate(LogInfo logInfo, Common.EventAggregator.IEventAggregator eventAggregator = null)
        {
            // Each descendant gets a fresh LocationUpdater with the same arguments the root's
            // updater received.
            GetSubUpdates(logInfo.DbConnection).ForEach(u => 
            {
                mCurrentUpdate = u;
                ManageUpdate(new LocationUpdater(u, true, mUdfCache, false), logInfo, eventAggregator);
            });
            if (!mUpdate.OperateOnSubLocationsOnly)
            {
                mCurrentUpdate = mUpdate;
                base.ManageUpdate(logInfo, eventAggregator);
            }
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new LocationUpdateCallback(mCurrentUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Uses the current entry, not the root. For example, while descendant 42 is applied
            // this yields (Location, 42, updateTime).
            return new WcfPendingUpdate(
                            ToolControlSystem.Enums.PendingUpdateTypes.Location,
                            mCurrentUpdate.Location.Id,
                            updateTime);
        }
    }
}
