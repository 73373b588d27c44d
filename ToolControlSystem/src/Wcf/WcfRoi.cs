using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Represents a Region of Interest in the database as a serializable DataContract.
    /// </summary>
    [Serializable, DataContract]
    public class WcfRoi : ILoggable
    {
        /// <summary>
        /// Minimum ROI width and height on visibility devices, in millimetres.
        /// </summary>
        private const int MINIMUM_DEVICE_ROI_DIMENSION = 40; // mm

        /// <summary>
        /// Primary key to the table that holds ROI definitions.
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// The x coordinate of the upper left corner of the ROI, as a distance (mm) relative to the calibration target, 
        /// with x distances increasing when moving right in most implementations.
        /// The value may be negative in some implementations.
        /// </summary>
        [DataMember]
        public int X { get; set; }

        /// <summary>
        /// The y coordinate of the upper left corner of the ROI, as a distance (mm) relative to the calibration target.
        /// The value may be negative in some implementations.
        /// </summary>
        [DataMember]
        public int Y { get; set; }

        /// <summary>
        /// The distance (mm) of the width of the ROI footprint. Should not be negative.
        /// </summary>
        [DataMember]
        public int Width { get; set; }

        /// <summary>
        /// The distance (mm) of the height of the ROI footprint. Should not be negative.
        /// </summary>
        [DataMember]
        public int Height { get; set; }

        /// <summary>
        /// Compact line: ID, upper-left corner and size, for example "ID 3 ULC &lt;10, 20&gt; SIZE
        /// 40 x 40".
        /// </summary>
        public string LogInfo()
        {
            return $"ID {ID} ULC <{X}, {Y}> SIZE {Width} x {Height}";
        }

        /// <summary>
        /// Compares geometry only, not ID. Throws if other is null.
        /// </summary>
        public bool IsMatch(WcfRoi other)
        {
            return (X == other.X
                && Y == other.Y
                && Width == other.Width
                && Height == other.Height);
        }

        /// <summary>
        /// Make sure the ROI is no smaller than the minimum size necessary on a visibility device.
        /// </summary>
        public void ExpandForVisibilityDevice()
        {
            if (Width < MINIMUM_DEVICE_ROI_DIMENSION)
            {
                // The ROI grows on both sides around its centre. For example, width 31 gives
                // (40-31)/2 = 4, so X moves left by 4 and the extra 5 goes on the right because of
                // integer division.
                int halfDelta = (MINIMUM_DEVICE_ROI_DIMENSION - Width) / 2;
                X -= halfDelta;
                // Clamping to 0 moves the whole growth to the right. This also pushes negative
                // coordinates, which are otherwise allowed, up to 0.
                if (X < 0) X = 0;
                Width = MINIMUM_DEVICE_ROI_DIMENSION;
            }
            if (Height < MINIMUM_DEVICE_ROI_DIMENSION)
            {
                int halfDelta = (MINIMUM_DEVICE_ROI_DIMENSION - Height) / 2;
                Y -= halfDelta;
                if (Y < 0) Y = 0;
                Height = MINIMUM_DEVICE_ROI_DIMENSION;
            }
        }
    }
}
