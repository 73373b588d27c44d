/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Common;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using ReactiveUI;
using System.Device.Gpio;

namespace KeylessEntry.Views
{
    public partial class CFA835LcdView : UserControl
    {
        // Constructors

        public CFA835LcdView()
        {
            // Builds the controls declared in the paired markup; they stay null until this runs.
            InitializeComponent();
        }
    }
}
