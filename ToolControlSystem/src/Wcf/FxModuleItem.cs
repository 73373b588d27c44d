/*
 * Describes rectangular items in a frame-rack layout and the capability rules for each item type.
 * Each item keeps its position and size in inches, which Json.NET writes and reads, and derives
 * whole slot coordinates from them for the overlap and bounds checks. Validate collects problems
 * into a list of errors instead of stopping at the first one, and relies on HasAddressableLatch to
 * decide which address range applies. The extension class maps every known item type to yes-or-no
 * capabilities and optional labels. PocketDetectionCache holds per-pocket tolerance and part
 * number data.
 */
using Newtonsoft.Json;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using System;
using System.Collections.Generic;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One placed element of a rack layout, such as a door, a drawer or the frame itself, kept as a
    /// rectangle in inches with an optional latch address.
    /// </summary>
    public class FxModuleItem
    {
        /// <summary>
        /// Stores the values exactly as given and checks none of them, so callers must run Validate
        /// to catch out-of-range positions, sizes or addresses.
        /// </summary>
        public FxModuleItem(FxModuleItemTypes itemType, float xInches, float yInches, float widthInches, float heightInches, int address)
        {
            X_Inches = xInches;
            Y_Inches = yInches;
            Width_Inches = widthInches;
            Height_Inches = heightInches;
            Address = address;
            ItemType = itemType;
        }

        /// <summary>
        /// Leaves every property at its default: zero inches, address 0 and the enum's zero value.
        /// </summary>
        private FxModuleItem()
        { }

        /// <summary>
        /// Integer division truncates toward zero, so an item starting 2.9 slot-widths in has X 2.
        /// </summary>
        [JsonIgnore]
        public int X => (int)(X_Inches / FxSetupInfo.FX_INCHES_PER_SLOT_WIDTH);

        /// <summary>
        /// The attribute lets Json.NET write this property through its private setter, while the
        /// derived slot values are marked JsonIgnore and never stored.
        /// </summary>
        [JsonProperty]
        public float X_Inches { get; private set; }

        [JsonIgnore]
        public int Y => (int)(Y_Inches / FxSetupInfo.FX_INCHES_PER_SLOT_HEIGHT);

        [JsonProperty]
        public float Y_Inches { get; private set; }

        /// <summary>
        /// An item narrower than one slot width truncates to Width 0, which Validate then reports
        /// as out of bounds.
        /// </summary>
        [JsonIgnore]
        public int Width => (int)(Width_Inches / FxSetupInfo.FX_INCHES_PER_SLOT_WIDTH);

        [JsonProperty]
        public float Width_Inches { get; private set; }

        [JsonIgnore]
        public int Height => (int)(Height_Inches / FxSetupInfo.FX_INCHES_PER_SLOT_HEIGHT);

        [JsonProperty]
        public float Height_Inches { get; private set; }

        /// <summary>
        /// Items with no latch use -1 here, and LogInfo leaves the number out of its text for that
        /// value.
        /// </summary>
        [JsonProperty]
        public int Address { get; private set; }

        [JsonProperty]
        public FxModuleItemTypes ItemType { get; private set; }

        public string LogInfo()
        {
            // For example, a Door with address 5 at 1,2 sized 3 by 4 inches logs as "Door #5 @1,2
            // <3 x 4>".
            return $"{ItemType}{(Address == -1 ? string.Empty : $" #{Address}")} @{X_Inches},{Y_Inches} <{Width_Inches} x {Height_Inches}>";
        }

        /// <summary>
        /// Compares items as closed rectangles in slot units. Items that only touch edges, such as
        /// one ending at slot 5 and one starting at 6, do not overlap.
        /// </summary>
        public bool Overlap(FxModuleItem other)
        {
            // Frames only overlap other frames, and items only overlap other items
            if ((ItemType == FxModuleItemTypes.Frame) ^ (other.ItemType == FxModuleItemTypes.Frame))
            {
                return false;
            }

            // Right and bottom are inclusive last-slot indices: X 2 with Width 4 covers slots 2
            // through 5, so right is 5.
            var right = X + Width - 1;
            var bottom = Y + Height - 1;
            var otherRight = other.X + other.Width - 1;
            var otherBottom = other.Y + other.Height - 1;

            // Standard interval test on both axes: with this item at slots 2 to 5, another
            // starting at slot 5 overlaps, but one starting at 6 does not.
            return otherRight >= X && other.X <= right && otherBottom >= Y && other.Y <= bottom;
        }

        public List<ValidationError> Validate(int maxWidth)
        {
            // An empty list means the item passed every check.
            var validationResults = new List<ValidationError>();

            // The Y bound checks against the 48 slots of one frame. X may not reach past the
            // rightmost frame edge: with maxWidth 12, X + Width - 1 may be at most 12.
            if (!(X >= 0 && Y >= 0 && Width >= 1 && X + Width - 1 <= maxWidth && Height >= 1) || Y + Height - 1 >= FxSetupInfo.FX_FRAME_RACK_HEIGHT_SLOTS)
            {
                // Every bounds failure adds this one error and uses index -1. The message shows
                // slot values rather than inches.
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, $"{X}, {Y} <{Width} x {Height}>", "out of bounds"));
            }

            // Enum.IsDefined catches numeric values from deserialization that have no named
            // member. HasAddressableLatch below would still throw for such a value.
            if (!Enum.IsDefined(typeof(FxModuleItemTypes), ItemType))
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, ItemType.ToString(), nameof(FxModuleItemTypes)));
            }

            // This runs even when the enum check above has failed, so an undefined ItemType makes
            // Validate throw instead of returning its list.
            var hasAddressableLatch = ItemType.HasAddressableLatch();

            // Latch addresses must be between 1 and 127. Items without a latch must have an
            // address of 0 or less; AddItemToList uses -1.
            if ((hasAddressableLatch && (Address < 1 || Address > 127)) || (!hasAddressableLatch && Address > 0))
            {
                // The address check does not depend on the bounds result, so one item can return
                // up to three errors.
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, Address.ToString(), $"{ItemType}: {Address}"));
            }

            // Callers decide what to do with the errors, because Validate itself never rejects or
            // changes the item.
            return validationResults;
        }
    }

    /// <summary>
    /// Every switch lists each known type explicitly. A new enum member throws
    /// NotImplementedException until it is added to each switch.
    /// </summary>
    public static class FxSetupInfoExtensionMethods
    {
        /// <summary>
        /// True for the five latching types, which are the same types that SupportsDropOffMode
        /// accepts. Validate uses this result to require addresses 1 to 127.
        /// </summary>
        public static bool HasAddressableLatch(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.ChutePickupDoor:
                    return true;
                    
                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// A null result means the type has no special label.
        /// </summary>
        public static string Description(this FxModuleItemTypes itemType)
        {
            // Only the chute and bag-tag types get a label, built from localized GUI strings.
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.Frame:
                    return null;

                case FxModuleItemTypes.ChuteDropOffDoor:
                    return $"{GUIStrings.ChuteLabel} - {GUIStrings.DropOffLabel}";

                case FxModuleItemTypes.BagTagDrawer:
                    return GUIStrings.DropOffTagDrawerLabel;

                case FxModuleItemTypes.ChutePickupDoor:
                    return $"{GUIStrings.ChuteLabel} - {GUIStrings.PickUpLabel}";

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Door, Drawer and the chute drop-off door qualify, but BagTagDrawer and the chute pickup
        /// door do not.
        /// </summary>
        public static bool IsDropOffCandidate(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                case FxModuleItemTypes.ChuteDropOffDoor:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.ChutePickupDoor:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Only plain doors and drawers qualify; every chute and bag-tag type is excluded.
        /// </summary>
        public static bool IsDeliveryCandidate(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.ChutePickupDoor:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Adds BagTagDrawer to the plain door and drawer types, and excludes the chute types.
        /// </summary>
        public static bool IsBagTagCandidate(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                case FxModuleItemTypes.BagTagDrawer:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.ChutePickupDoor:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Accepts the same two types as IsDeliveryCandidate and SupportsModeToggle.
        /// </summary>
        public static bool SupportsInventoryMode(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.ChutePickupDoor:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Accepts every latching type, so any item that carries an address supports drop-off mode.
        /// </summary>
        public static bool SupportsDropOffMode(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.ChutePickupDoor:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// The chute pickup door has a compartment entry, but the chute drop-off door and the
        /// bag-tag drawer do not, even though all three latch.
        /// </summary>
        public static bool HasDatabaseCompartmentEntry(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                case FxModuleItemTypes.ChutePickupDoor:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Only Door and Drawer, which are also the only types that support inventory mode.
        /// </summary>
        public static bool SupportsModeToggle(this FxModuleItemTypes itemType)
        {
            switch (itemType)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.Drawer:
                    return true;

                case FxModuleItemTypes.ControlModule:
                case FxModuleItemTypes.ChuteDropOffDoor:
                case FxModuleItemTypes.EmptySpace:
                case FxModuleItemTypes.BagTagDrawer:
                case FxModuleItemTypes.ChutePickupDoor:
                case FxModuleItemTypes.Frame:
                    return false;

                default:
                    throw new NotImplementedException(itemType.ToString());
            }
        }
    }

    /// <summary>
    /// Tolerance and part number for one pocket, keyed by an ID that is fixed at construction.
    /// </summary>
    public class PocketDetectionCache
    {
        /// <summary>
        /// A Tolerance equal to this value means tolerance is ignored.
        /// </summary>
        public const int TOLERANCE_IGNORE_SENTINEL = -99;

        public int PocketID { get; }

        /// <summary>
        /// A new cache starts at 0, not at TOLERANCE_IGNORE_SENTINEL, so tolerance is ignored only
        /// after this is set to -99.
        /// </summary>
        public int Tolerance { get; set; }

        public string PartNumber { get; set; }

        /// <summary>
        /// PartNumber starts as null until a caller sets it.
        /// </summary>
        public PocketDetectionCache(int pocketId)
        {
            PocketID = pocketId;
        }
    }
}
