/*
 * Stands in for a status LED in the UI, turning an EmbeddedLedColors value into a color string and
 * raising property change notifications so bound views update.
 */
namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public class EmbeddedStatusLedMock : Common.NotifyPropertyChangedBase
    {
        public string Color
        {
            get => mColor;
            set
            {
                mColor = value;
                OnPropertyChanged();
            }
        }

        public void SetColor(EmbeddedLedColors color)
        {
            // Off uses a zero alpha, so the LED is drawn transparent; any other unlisted value
            // throws NotImplementedException.
            switch (color)
            {
                case EmbeddedLedColors.Off:
                    Color = "#00ffffff";
                    break;
                case EmbeddedLedColors.Red:
                    Color = "#ffff0000";
                    break;
                case EmbeddedLedColors.Green:
                    Color = "#ff008000";
                    break;
                case EmbeddedLedColors.Amber:
                    Color = "#ffffa500";
                    break;
                default:
                    throw new System.NotImplementedException(color.ToString());
            }
        }

        /// <summary>
        /// Starts as the Off color.
        /// </summary>
        private string mColor = "#00ffffff";
    }
}
