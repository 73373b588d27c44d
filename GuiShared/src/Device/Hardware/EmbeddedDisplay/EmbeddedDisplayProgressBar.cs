/*
 * Shows elapsed time as a row of block glyphs across the embedded display width, redrawing only
 * when the number of blocks changes.
 */
using System.Windows.Input;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public class EmbeddedDisplayProgressBar : EmbeddedDisplayController
    {
        #region members
        private int mProgress = 0;
        #endregion //members

        public EmbeddedDisplayProgressBar(IDisplayManagerBase info, ICommand closeOverlayCommand, string title) : base(info, closeOverlayCommand, title,string.Empty, info.EmbeddedDisplay.DisplayLines-1,1)
        {
            
        }

        public void UpdateTimer(double elapsedTime, double totalTime)
        {
            // Example with 18 columns: elapsed 5 of total 20 gives 4.5, which Math.Round rounds to
            // even, so 4 blocks are drawn.
            int numSquares = (int) System.Math.Round(elapsedTime / totalTime * mInfo.EmbeddedDisplay.DisplayColumns);
            if (numSquares != mProgress)
            {
                mProgress = numSquares;
                TextUpdated(new string(mInfo.EmbeddedDisplay.BlockIcon, numSquares), false, false);
            }
        }
    }
}
