/*
 * Code-behind for a user control whose content comes from its paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
  public partial class DialogMultiButtonView : UserControl
  {
    public DialogMultiButtonView()
    {
      // Builds the control's content from the paired markup when the view is created.
      InitializeComponent();
    }
  }
}
