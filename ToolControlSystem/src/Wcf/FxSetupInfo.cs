/*
 * Holds the layout of a rack of frames and the doors placed in them, together with the Cbi IP
 * address, and checks that layout for consistency. The constructor that takes true builds a
 * default three-frame design by calling AddItemToList in sequence. That helper reads and advances
 * the three private cursor fields, so the order of calls fixes every item's position and address.
 * Lookups and logging read ModuleItems. The static Validate runs the per-item checks first and
 * returns early on any error, then tests pairwise overlap and the counts of chute doors and
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using Newtonsoft.Json;
using System.Linq;

namespace ToolControlSystem.Wcf
{
    public class FxSetupInfo
    {
        public const int FX_MAXIMUM_SUPPORTED_FRAMES = 16; // Control Framework limit
        public const int FX_MAXIMUM_DISPLAYED_FRAMES = 4; // UI limit
        public const int FX_INCHES_PER_SLOT_WIDTH = 2;
        public const float FX_INCHES_PER_SLOT_HEIGHT = 1.5f;
        /// <summary>
        /// Evaluates to 24 (2 × 12) and is the width of one frame column; AddItemToList wraps rows
        /// at each multiple of it, so frames built that way start at X 0, 24, 48 and so on.
        /// </summary>
        public const float FX_FRAME_RACK_WIDTH_INCHES = (FX_INCHES_PER_SLOT_WIDTH * FX_FRAME_RACK_WIDTH_SLOTS);
        /// <summary>
        /// Evaluates to 72 (1.5 × 48); once the vertical cursor reaches this, AddItemToList moves
        /// on to the next frame column.
        /// </summary>
        public const float FX_FRAME_RACK_HEIGHT_INCHES = (FX_INCHES_PER_SLOT_HEIGHT * FX_FRAME_RACK_HEIGHT_SLOTS);
        public const int FX_FRAME_RACK_WIDTH_SLOTS = 12;
        public const int FX_FRAME_RACK_HEIGHT_SLOTS = 48;
        public const string DEFAULT_CBI_IP_ADDRESS = "172.17.2.50";

        /// <summary>
        /// Cursor state used only while AddItemToList builds a layout. Addresses are handed out
        /// from 1 upward, and X and Y are in inches, with X running across all frames placed side
        /// by side.
        /// </summary>
        private int mCurrentAddress = 1;
        private float mCurrentXCoordInches = 0;
        private float mCurrentYCoordInches = 0;

        public FxSetupInfo()
        { }

        #region Design

        /// <summary>
        /// Places an item at the current cursor, then moves the cursor. Frames leave the cursor
        /// where it is, so the first door lands on the frame's own top-left corner. Other items
        /// advance X by their width. When X reaches a multiple of the rack width the row is full,
        /// so X drops back to the frame's left edge and Y grows by the height of the item that
        /// closed the row, not the tallest item in it.
        /// </summary>
        private void AddItemToList(List<FxModuleItem> moduleList, FxModuleItemTypes itemType, float widthInches, float heightInches)
        {
            // Only item types that report an addressable latch use up an address; all others get
            // -1, so addresses stay consecutive across latched items.
            var thisAddress = itemType.HasAddressableLatch() ? (mCurrentAddress++) : -1;
            moduleList.Add(new FxModuleItem(itemType, mCurrentXCoordInches, mCurrentYCoordInches, widthInches, heightInches, thisAddress));

            // Move forward in the grid until the row is filled
            if (itemType != FxModuleItemTypes.Frame)
            {
                mCurrentXCoordInches += widthInches;
                // Trace for Frame 1: four 6-inch doors move X 0→6→12→18→24; 24 % 24 is 0, so X
                // returns to 0 and Y becomes 36.
                if (mCurrentXCoordInches % FX_FRAME_RACK_WIDTH_INCHES == 0)
                {
                    mCurrentXCoordInches -= FX_FRAME_RACK_WIDTH_INCHES;
                    mCurrentYCoordInches += heightInches;
                }

                // Trace: the 24x36 door at (0,36) closes its row and brings Y to 72, which equals
                // the rack height, so Y resets to 0 and X moves to 24, where Frame 2 is then
                // placed.
                if (mCurrentYCoordInches >= FX_FRAME_RACK_HEIGHT_INCHES)
                {
                    mCurrentYCoordInches = 0;
                    mCurrentXCoordInches += FX_FRAME_RACK_WIDTH_INCHES;
                }
            }
        }

        /// <summary>
        /// With false nothing is set, so ModuleItems and CbiIpAddress stay null, as with the
        /// parameterless constructor. With true the layout starts from the fields' initial values:
        /// address 1 at position (0,0).
        /// </summary>
        public FxSetupInfo(bool useDefaults)
        {
            if (useDefaults)
            {
                #region Frame 1

                CbiIpAddress = DEFAULT_CBI_IP_ADDRESS;
                ModuleItems = new List<FxModuleItem>();

                // Each frame is added before its doors so it takes the cursor position, the left
                // edge of its column, before the doors advance it.
                AddItemToList(ModuleItems, FxModuleItemTypes.Frame, FxSetupInfo.FX_FRAME_RACK_WIDTH_INCHES, FxSetupInfo.FX_FRAME_RACK_HEIGHT_INCHES);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 36 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 36 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 36 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 36 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24 /*W*/, 36 /*H*/);

                #endregion Frame 1

                #region Frame 2
                
                // Frame 2 is placed at X 24. Its first four 6x6 doors fill X 24–48 and wrap to Y
                // 6, and the three 12-inch doors then fill that row and half of the next.
                AddItemToList(ModuleItems, FxModuleItemTypes.Frame, FxSetupInfo.FX_FRAME_RACK_WIDTH_INCHES, FxSetupInfo.FX_FRAME_RACK_HEIGHT_INCHES);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 12 /*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 12 /*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 12 /*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6/*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24/*W*/, 12/*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24/*W*/, 12/*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24/*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24/*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 12/*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 12/*W*/, 12/*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 12/*W*/, 12/*H*/);

                #endregion Frame 2

                #region Frame 3

                AddItemToList(ModuleItems, FxModuleItemTypes.Frame, FxSetupInfo.FX_FRAME_RACK_WIDTH_INCHES, FxSetupInfo.FX_FRAME_RACK_HEIGHT_INCHES);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 18/*W*/, 12/*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 12/*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 18/*W*/, 6 /*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 6 /*W*/, 6 /*H*/);

                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24/*W*/, 18/*H*/);
                AddItemToList(ModuleItems, FxModuleItemTypes.Door, 24/*W*/, 36/*H*/);

                #endregion Frame 3
            }
        }

        #endregion Design

        public List<FxModuleItem> ModuleItems { get; set; }

        public string CbiIpAddress { get; set; }

        #region Display Types

        /// <summary>
        /// Returns the list itself, not a copy. It is null when no default design was built.
        /// </summary>
        public IEnumerable<FxModuleItem> GetListOfModuleItems()
            => ModuleItems;

        /// <summary>
        /// Returns null when no item matches. Items without a latch all carry -1, so a lookup of -1
        /// returns the first such item in list order.
        /// </summary>
        public FxModuleItem GetModuleItem(int address)
            => GetListOfModuleItems().FirstOrDefault(item => item.Address == address);

        public IEnumerable<FxModuleItem> FilterModuleItemsByType(FxModuleItemTypes type)
            => GetListOfModuleItems().Where(item => item.ItemType == type);

        #endregion Display Types

        #region Logging

        /// <summary>
        /// Writes a header line and the address line, then puts all items on one comma-separated
        /// line; the item line is skipped when the list is null.
        /// </summary>
        public string LogInfo()
        {
            var info = new StringBuilder();
            info.AppendLine($"{nameof(FxSetupInfo)}");
            info.AppendLine($"CbiIpAddress: {CbiIpAddress}");

            if (ModuleItems != null)
            {
                info.AppendLine("ModuleItems: " + string.Join(", ", ModuleItems.Select(i => i.LogInfo())));
            }

            return info.ToString();
        }

        #endregion Logging

        #region Validation

        /// <summary>
        /// Collects errors instead of throwing; an empty list means the setup passed. A null setup
        /// or a null item list returns right away, because the later checks need them.
        /// </summary>
        public static List<ValidationError> Validate(FxSetupInfo setupInfo)
        {
            var validationResults = new List<ValidationError>();

            if (setupInfo == null)
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.FieldCannotBeBlank, FieldTypes.GeneralMember, nameof(FxSetupInfo), null));
                return validationResults;
            }

            // A null or unparsable address fails TryParse and short-circuits, so StartsWith runs
            // only on text that parses as an IP address; that text must then begin with one of the
            // two accepted prefixes.
            if (!IPAddress.TryParse(setupInfo.CbiIpAddress, out _) || (!setupInfo.CbiIpAddress.StartsWith("172.17.2") && !setupInfo.CbiIpAddress.StartsWith("192.168.")))
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, setupInfo.CbiIpAddress, nameof(setupInfo.CbiIpAddress)));
            }

            var moduleItems = setupInfo.ModuleItems;

            if (moduleItems == null)
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.FieldCannotBeBlank, FieldTypes.GeneralMember, nameof(setupInfo.ModuleItems), null));
                return validationResults;
            }

            // This is the farthest right column that a module item can occupy based on the frames that are set in the design
            var maxModuleItemsWidth = moduleItems.Where(i => i.ItemType == FxModuleItemTypes.Frame).Select(i => i.X + i.Width).DefaultIfEmpty(0).Max();

            // The bound passed to each item is the rightmost frame edge. Example: frames at X 0,
            // 24 and 48, each 24 wide, give 72. With no frames, DefaultIfEmpty makes it 0.
            foreach (var item in moduleItems)
            {
                validationResults.AddRange(item.Validate(maxModuleItemsWidth));
            }

            // Return early if any errors to avoid exceptions in subsequent checks.
            if (validationResults.Count > 0)
            {
                return validationResults;
            }

            // Check the overlap of items
            for (var firstIndex = 0; firstIndex < moduleItems.Count; firstIndex++)
            {
                // Each pair is checked once, since the second index always follows the first.
                // After the first overlap for a given item the inner loop stops, so an item
                // reports at most one overlap as the first member, though it can still appear as
                // the second member of other pairs.
                for (var secondIndex = firstIndex + 1; secondIndex < moduleItems.Count; secondIndex++)
                {
                    if (moduleItems[firstIndex].Overlap(moduleItems[secondIndex]))
                    {
                        validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, "overlap", moduleItems[firstIndex].LogInfo() + "\n" + moduleItems[secondIndex].LogInfo()));
                        break;
                    }
                }
            }

            // Check Constraints
            // Identify counts for later comparing
            var chuteDropOffCount = moduleItems.Count(i => i.ItemType == FxModuleItemTypes.ChuteDropOffDoor);
            var chutePickUpCount = moduleItems.Count(i => i.ItemType == FxModuleItemTypes.ChutePickupDoor);
            var frameCount = moduleItems.Count(i => i.ItemType == FxModuleItemTypes.Frame);

            // At most one drop-off chute door is allowed.
            if (chuteDropOffCount > 1)
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, chuteDropOffCount.ToString(), "Drop Chute Count"));
            }

            // Pick-up doors must match drop-off doors in number. Together with the check above, a
            // passing setup has either none of each or exactly one of each.
            if (chuteDropOffCount != chutePickUpCount)
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, chutePickUpCount.ToString(), "Drop Chute Pick Up Count"));
            }

            // Frame count must be between 1 and FX_MAXIMUM_SUPPORTED_FRAMES inclusive.
            if (frameCount < 1 || frameCount > FxSetupInfo.FX_MAXIMUM_SUPPORTED_FRAMES)
            {
                validationResults.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.GeneralMember, frameCount.ToString(), "Frame Count"));
            }

            return validationResults;
        }

        #endregion Validation
    }
}
