using System;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// This static class provides utility methods for the <see cref="LocationTypes"/> enum.
    /// </summary>
    public static class LocationTypesExtensionMethods
    {
        /// <summary>
        /// Determines whether the storage device the <see cref="LocationTypes"/> represents has drawers.
        /// </summary>
        /// <returns>true if the device has drawers; otherwise, false.</returns>
        public static bool HasDrawers( this LocationTypes type )
        {
            // Only the optical toolbox has drawers. Every switch in this class throws for an
            // unlisted LocationTypes member, so a new location type needs a case in each method.
            switch ( type )
            {
                case LocationTypes.OpticalToolBox:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether the storage device the <see cref="LocationTypes"/> represents has compartments.
        /// </summary>
        /// <returns>true if the has compartments; otherwise, false.</returns>
        public static bool HasCompartments( this LocationTypes type )
        {
            // Rotary tambour and locker hub locations are the two types with compartments.
            switch ( type )
            {
                case LocationTypes.RotaryTambour:
                case LocationTypes.LockerHub:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether the <see cref="LocationTypesExtensionMethods"/> represents a device.
        /// </summary>
        /// <returns>true if the <see cref="LocationTypesExtensionMethods"/> is a device; otherwise, false.</returns>
        public static bool IsDevice( this LocationTypes type )
        {
            // ToolCribSub is not a device even though ToolCrib is; org and work locations are not
            // devices either.
            switch ( type )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether the <see cref="LocationTypes"/> represents a device that
        /// can be the "home" location of a <see cref="ToolStore"/>.
        /// </summary>
        /// <returns>true if the <see cref="LocationTypes"/> can be the "home" location; otherwise, false.</returns>
        public static bool IsValidToolHome( this LocationTypes type )
        {
            // Tool crib subs may hold a tool's home while keyless entry, although a device, may
            // not.
            switch ( type )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether a tool survey can be imported into the <see cref="LocationTypes"/>.
        /// </summary>
        /// <returns>true if the <see cref="LocationTypes"/> can have tool surveys imported; otherwise, false.</returns>
        public static bool CanImportTools( this LocationTypes type )
        {
            // Matches IsValidToolHome except for ToolCribSub, which can be a tool home but cannot
            // import a tool survey.
            switch ( type )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether the <see cref="LocationTypes"/> represents a device that
        /// can more or less randomly accept a tool.
        /// </summary>
        /// <returns>true if the <see cref="LocationTypes"/> accepts random tools; otherwise, false.</returns>
        public static bool CanManuallyAddToolInstance( this LocationTypes type )
        {
            // The optical toolbox is excluded, so tools cannot be added to it by hand.
            switch ( type )
            {
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether the <see cref="LocationTypes"/> is only valid as a leaf location type (node
        /// type that has no children).
        /// </summary>
        /// <returns>true if the <see cref="LocationTypes"/> is a leaf type; otherwise, false.</returns>
        public static bool IsLeafOnly( this LocationTypes type )
        {
            // Tool crib, tool crib sub, portal and org locations may have children; every other
            // type must be a leaf.
            switch ( type )
            {
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.LockerHub:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether the <see cref="LocationTypesExtensionMethods"/> type is valid given the parent node's type. This is a grab bag of rules made
        /// to ensure whoever the developer is, everything is structured and used in a way that seems plausible and feasible.
        /// </summary>
        public static bool IsParentTypeValid( this LocationTypes type, LocationTypes parentType )
        {
            // The rules match IsLeafOnly: every parent allowed here is a type that IsLeafOnly
            // reports as able to have children.
            switch ( type )
            {
                case LocationTypes.ToolCribSub:
                    // Tool crib subs can be nested in each other and can sit under a tool crib or
                    // portal, but never directly under an org location.
                    return ( ( parentType == LocationTypes.ToolCribSub ) ||
                        ( parentType == LocationTypes.ToolCrib ) ||
                        ( parentType == LocationTypes.Portal ) );

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    // These types may only sit under an org location, so a portal or tool crib
                    // cannot be nested in another device.
                    return ( parentType == LocationTypes.OrgLocation );

                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.KeylessEntry:
                    // These leaf devices may sit in a tool crib or its sub, or under an org
                    // location, but not under a portal.
                    return ( ( parentType == LocationTypes.ToolCribSub ) ||
                        ( parentType == LocationTypes.ToolCrib ) ||
                        ( parentType == LocationTypes.OrgLocation ) );

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines the status type supported devices for a given device type. The verification doesn't care if the device is emulated hardware or not.
        /// </summary>
        /// <param name="deviceLocationType">The device.</param>
        /// <param name="isDevice">Is the <see cref="LocationTypes"/> a device and not an emulated device.</param>
        /// <returns>device status type</returns>
        public static StatusTypeSupportedDevices GetStatusTypeSupportedDevices( this LocationTypes deviceLocationType, bool isDevice )
        {
            // Devices map to device status types, and anything else maps to the matching tool
            // status type for the same location.
            if ( isDevice )
            {
                switch ( deviceLocationType )
                {
                    case LocationTypes.OpticalToolBox:
                        return StatusTypeSupportedDevices.Toolbox;

                    case LocationTypes.RfidCabinet:
                        return StatusTypeSupportedDevices.RfidLocker;

                    case LocationTypes.ToolCrib:
                        return StatusTypeSupportedDevices.ToolCrib;

                    case LocationTypes.LockerHub:
                    case LocationTypes.RotaryTambour:
                        // Locker hub and rotary tambour share one status type in both branches.
                        return StatusTypeSupportedDevices.LockerHub_RotaryTambour;

                    case LocationTypes.Portal:
                        return StatusTypeSupportedDevices.Portal;

                    case LocationTypes.KeylessEntry:
                        return StatusTypeSupportedDevices.KeylessEntry;

                    case LocationTypes.OrgLocation:
                    case LocationTypes.WorkLocation:
                    case LocationTypes.ToolCribSub:
                        // Non-device types are rejected with NotSupportedException, which keeps
                        // them apart from members that have not yet been classified.
                        throw new NotSupportedException( string.Format( @"{0}, isDevice = {1}", deviceLocationType, isDevice ) );

                    default:
                        throw new NotImplementedException( string.Format( @"{0}, isDevice = {1}", deviceLocationType, isDevice ) );
                }
            }

            // else
            switch ( deviceLocationType )
            {
                case LocationTypes.OpticalToolBox:
                    return StatusTypeSupportedDevices.ToolboxTool;

                case LocationTypes.RfidCabinet:
                    return StatusTypeSupportedDevices.RfidLockerTool;

                case LocationTypes.ToolCrib:
                    return StatusTypeSupportedDevices.ToolCribTool;

                case LocationTypes.LockerHub:
                case LocationTypes.RotaryTambour:
                    return StatusTypeSupportedDevices.LockerHub_RotaryTambourTool;

                case LocationTypes.Portal:
                    return StatusTypeSupportedDevices.PortalTool;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                case LocationTypes.KeylessEntry:
                    // Here the non-device types return None instead of throwing, and KeylessEntry
                    // joins them because it has no tool status type.
                    return StatusTypeSupportedDevices.None;

                default:
                    throw new NotImplementedException( string.Format( @"{0}, isDevice = {1}", deviceLocationType, isDevice ) );
            }
        }

        /// <summary>
        /// Gets the device hardware type for a given location type.
        /// </summary>
        public static DeviceHardwareTypes GetDeviceHardwareType( this LocationTypes locationType, bool isEmulator )
        {
            // The tool crib has a single hardware type, so isEmulator is ignored for it.
            switch ( locationType )
            {
                case LocationTypes.ToolCrib:
                    return DeviceHardwareTypes.ToolCrib;

                case LocationTypes.OpticalToolBox:
                    return ( isEmulator ) ? DeviceHardwareTypes.ToolboxEmulator : DeviceHardwareTypes.ToolboxHardware;

                case LocationTypes.RfidCabinet:
                    return ( isEmulator ) ? DeviceHardwareTypes.RfidEmulator : DeviceHardwareTypes.RfidHardware;

                case LocationTypes.LockerHub:
                    return ( isEmulator ) ? DeviceHardwareTypes.LockerHubEmulator : DeviceHardwareTypes.LockerHubHardware;

                case LocationTypes.Portal:
                    return ( isEmulator ) ? DeviceHardwareTypes.PortalEmulator : DeviceHardwareTypes.PortalHardware;

                case LocationTypes.KeylessEntry:
                    return ( isEmulator ) ? DeviceHardwareTypes.KeylessEntryEmulator : DeviceHardwareTypes.KeylessEntryHardware;

                case LocationTypes.RotaryTambour:
                    return ( isEmulator ) ? DeviceHardwareTypes.RotaryTambourEmulator : DeviceHardwareTypes.RotaryTambourHardware;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                    // Non-device types have no hardware and are rejected, in line with IsDevice.
                    throw new NotSupportedException( string.Format( @"Location type {0} not supported for device hardware", locationType ) );

                default:
                    throw new NotImplementedException( string.Format( @"Location type {0} not implemented for device hardware", locationType ) );
            }
        }

        /// <summary>
        /// Determines whether a given <see cref="LocationTypes"/> type has an <see cref="DatabaseInstanceModel"/> backup.
        /// </summary>
        /// <param name="locationType">Location Type</param>
        /// <returns>True if the given location type has an DIM backup; otherwise, false.</returns>
        public static bool HasInternalDb( this LocationTypes locationType )
        {
            // The result always equals IsDevice: every device type has an internal database.
            switch ( locationType )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                    return false;

                default:
                    throw new NotImplementedException( locationType.ToString() );
            }
        }

        /// <summary>
        /// Allows adding children to a <see cref="IssueBehavior.Kit"/> tool of a given location type.
        /// </summary>
        /// <param name="locationType">Location Type</param>
        public static bool AllowIssuedKitChildren( this LocationTypes locationType )
        {
            // Kit children cannot be added while the kit is issued from an optical toolbox, RFID
            // cabinet or keyless entry.
            switch ( locationType )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.KeylessEntry:
                    return false;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                default:
                    throw new NotImplementedException( locationType.ToString() );
            }
        }

        /// <summary>
        /// Only tool crib, tool crib sub and portal locations add the storage location name to this
        /// report.
        /// </summary>
        public static bool IncludeToolStorageLocationNameInBespokeReport( this LocationTypes locationType )
        {
            switch ( locationType )
            {
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.LockerHub:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;

                default:
                    throw new NotImplementedException( locationType.ToString() );
            }
        }

        /// <summary>
        /// Only org locations, tool cribs and portals can be a general home location.
        /// </summary>
        public static bool IsValidGeneralHomeLocation( this LocationTypes locType )
        {
            switch ( locType )
            {
                case LocationTypes.OrgLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.Portal:
                    return true;

                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// This currently returns the same set as IsValidGeneralHomeLocation but is kept separate,
        /// so the two can change independently.
        /// </summary>
        public static bool IsNonMoveableTypeForEventParentLog( this LocationTypes locType )
        {
            switch ( locType )
            {
                case LocationTypes.OrgLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.Portal:
                    return true;

                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// Determine whether to include a given location type in a <see cref="ToolStorageLocationReportNodeFilter"/> report.
        /// </summary>
        /// <param name="locType">Location Type</param>
        /// <returns>True if the given location type should be included in the <see cref="ToolStorageLocationReportNodeFilter"/> report; otherwise, false.</returns>
        public static bool IncludeInToolStorageLocationReportNodeFilter( this LocationTypes locType )
        {
            // Same set as CanImportTools.
            switch ( locType )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// Does a location type support the service join merge option "tool data won't merge".
        /// </summary>
        /// <param name="locType">Location Type</param>
        public static bool SupportsServiceJoinMergeOption( this LocationTypes locType )
        {
            // ToolCrib is excluded here even though it is a device with an internal database.
            switch ( locType )
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// Gets a permission that is required to change certain location info.
        /// </summary>
        /// <param name="locType">Location Type</param>
        /// <returns>Permission.</returns>
        public static Permissions GetCanEditInfoPermission( this LocationTypes locType )
        {
            // Every device type, including ToolCribSub, is governed by the device edit permission.
            switch ( locType )
            {
                case LocationTypes.OrgLocation:
                    return Permissions.LocationOrgEdit;

                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return Permissions.LocationDeviceEdit;

                case LocationTypes.WorkLocation:
                    return Permissions.LocationWorkEdit;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// Gets the permission required to add or remove a given location type.
        /// </summary>
        /// <param name="locType">Location Type to get the permission for.</param>
        /// <returns>Required Permission.</returns>
        public static Permissions GetPermissionToAddOrRemoveLocationType( this LocationTypes locType )
        {
            // Mirrors GetCanEditInfoPermission, so adding or removing a location requires the same
            // permission as editing it.
            switch ( locType )
            {
                case LocationTypes.OrgLocation:
                    return Permissions.LocationOrgEdit;

                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return Permissions.LocationDeviceEdit;

                case LocationTypes.WorkLocation:
                    return Permissions.LocationWorkEdit;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// Determines whether a given location type can be modified via the api.
        /// </summary>
        /// <param name="locType">Location Type</param>
        /// <returns>True if the given location type can be modified via the api; otherwise, false.</returns>
        public static bool ApiCanModify( this LocationTypes locType )
        {
            // Only org and work locations can be changed through the API; device locations cannot.
            switch ( locType )
            {
                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                    return true;

                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;

                default:
                    throw new NotImplementedException( locType.ToString() );
            }
        }

        /// <summary>
        /// Moving a location uses move permissions for work locations and devices, but org
        /// locations still use the org edit permission.
        /// </summary>
        public static Permissions GetChangeHomeLocationExecutePermission( this LocationTypes locType )
        {
            switch ( locType )
            {
                case LocationTypes.OrgLocation:
                    return Permissions.LocationOrgEdit;

                case LocationTypes.WorkLocation:
                    return Permissions.LocationWorkMove;

                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return Permissions.LocationDeviceMove;

                default:
                    throw new NotImplementedException( string.Format( @"Location type {0} not implemented", locType ) );
            }
        }

        /// <summary>
        /// Determines whether this <see cref="LocationTypes"/> can be added to a location favorites list.
        /// This can be somewhat different than whether the <see cref="LocationTypes"/> supports having
        /// a favorite list.
        /// </summary>
        /// <param name="type"><see cref="LocationTypes"/></param>
        public static bool IsValidLocationFavorite( this LocationTypes type )
        {
            // Only org and work locations can be added to a favorites list.
            switch ( type )
            {
                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                    return true;

                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether a given location type supports favorites list as a whole.  This can
        /// be somewhat different than whether the <see cref="LocationTypes"/> can be added to a 
        /// favorites list.
        /// </summary>
        /// <param name="type"><see cref="LocationTypes"/></param>
        public static bool SupportsFavorites( this LocationTypes type )
        {
            // The types that hold a list differ from those that can be listed: work locations can
            // be favorites but have no list, and devices have lists but cannot be favorites.
            switch ( type )
            {
                case LocationTypes.OrgLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCribSub:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether a given location type supports issued state administrator
        /// override or not.
        /// </summary>
        /// <param name="type"><see cref="LocationTypes"/></param>
        public static bool SupportsToolIssuedStateAdminOverride( this LocationTypes type )
        {
            // Tool cribs, portals, locker hubs and rotary tambours support the issued state
            // override; optical toolboxes and RFID cabinets do not.
            switch ( type )
            {
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.LockerHub:
                case LocationTypes.Portal:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether a given location type supports tool certification or not.
        /// </summary>
        /// <param name="type"><see cref="LocationTypes"/></param>
        public static bool SupportsCertification( this LocationTypes type )
        {
            // Only locker hubs and rotary tambours support certification, the same set that has
            // compartments.
            switch ( type )
            {
                case LocationTypes.LockerHub:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }

        /// <summary>
        /// Determines whether a given location type supports assigned tools or not.
        /// </summary>
        /// <param name="type"><see cref="LocationTypes"/></param>
        public static bool SupportsAssignedTools( this LocationTypes type )
        {
            // Assigned tools are supported by the same two compartment types.
            switch ( type )
            {
                case LocationTypes.LockerHub:
                case LocationTypes.RotaryTambour:
                    return true;

                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                    return false;

                default:
                    throw new NotImplementedException( string.Format( @"{0} not implemented", type ) );
            }
        }
    }
}
