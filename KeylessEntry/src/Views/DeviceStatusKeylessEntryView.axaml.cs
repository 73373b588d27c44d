/*
 * Avalonia user control whose code-behind just loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace KeylessEntry.Views;

public partial class DeviceStatusKeylessEntryView : UserControl
{
    public DeviceStatusKeylessEntryView()
    {
        // Loads the paired XAML markup, creating this control's child elements.
        InitializeComponent();
    }
}
