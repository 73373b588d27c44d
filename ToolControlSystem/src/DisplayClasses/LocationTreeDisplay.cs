/*
 * Represents one location node in a tree, with its id, name, parent id, location type, customer id
 * and deactivated flag fixed at construction. A WcfLocation can be wrapped directly; the parent id
 * then defaults to -1 and the node is not deactivated. Whether a node starts expanded depends only
 * on its location type, through a virtual hook that subclasses can replace.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    public class LocationTreeDisplay : INotifyPropertyChanged, IScreenObject, I_IdObject
    {
        #region Implementation of DisplayName

        public string DisplayName => Name;

        #endregion Implementation of DisplayName

        #region Implementation of Name

        public string Name { get; } // IScreenObject

        #endregion Implementation of Name

        #region Implementation of Id

        public int Id { get; } // I_IdObject

        #endregion Implementation of Id

        #region Implementation of ParentId

        public int ParentId { get; }

        #endregion Implementation of ParentId

        #region Implementation of Enabled

        /// <summary>
        /// The only settable state; setting it raises no PropertyChanged event.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion Implementation of Enabled

        #region Implementation of LocationType

        public LocationTypes LocationType { get; }

        #endregion Implementation of LocationType

        #region Implementation of CustomerId

        public string CustomerId { get; }

        #endregion Implementation of CustomerId

        #region Implementation of Deactivated

        public bool Deactivated { get; }

        #endregion Implementation of Deactivated

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged; // INotifyPropertyChanged

        #endregion Implementation of INotifyPropertyChanged

        public LocationTreeDisplay(int id, string name, int parentId, LocationTypes type,
            string customerId, bool deactivated = false)
        {
            Id = id;
            Name = name;
            ParentId = parentId;
            LocationType = type;
            CustomerId = customerId;
            Deactivated = deactivated;
        }

        /// <summary>
        /// Takes id, display name, type and customer id from the location. Deactivation is not
        /// copied and stays false.
        /// </summary>
        public LocationTreeDisplay(WcfLocation location, int parentId = -1)
            : this(location.Id, location.DisplayName, parentId, location.LocationType, location.CustomerId)
        {
        }
        public virtual bool InitiallyExpanded() =>
            ShowLocationTypeAsInitiallyExpanded(LocationType);
        /// <summary>
        /// Only organization locations start expanded, and every other listed type starts
        /// collapsed. Any type not listed throws NotImplementedException carrying the type's name,
        /// so a new LocationTypes member needs a case here before InitiallyExpanded is called for
        /// it.
        /// </summary>
        public static bool ShowLocationTypeAsInitiallyExpanded(LocationTypes locType)
        {
            switch (locType)
            {
                case LocationTypes.OrgLocation:
                    return true;
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                    return false;
                case LocationTypes.WorkLocation:
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                case LocationTypes.LockerHub:
                case LocationTypes.KeylessEntry:
                case LocationTypes.RotaryTambour:
                    return false;
                default:
                    throw new NotImplementedException(locType.ToString());
            }
        }

        /// <summary>
        /// When no name is passed, the compiler fills in the calling member's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
