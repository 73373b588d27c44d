/*
 * Code-behind for an on-screen keyboard overlay that types into UserTextEntryBox by raising input
 * events on it, so the text box's own editing logic inserts text or applies keys at the caret.
 * Pointer presses anywhere in the control and text changes in the box both reset the overlay view
 * model's inactivity timer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GuiShared.ViewModels;

namespace KeylessEntry.Views
{
    public partial class TouchScreenKeyboardOverlayView : UserControl
    {
        public TouchScreenKeyboardOverlayView()
        {
            InitializeComponent();
            // Passing true also catches presses that child buttons have already handled, so a key
            // tap still resets the timer.
            AddHandler(PointerPressedEvent, OnMouseDown, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        }

        private void ResetInactivityTimer()
        {
            // If DataContext is not an AbstractOverlayBaseVM, the timer is left alone.
            if (DataContext is AbstractOverlayBaseVM vm)
            {
                vm.ResetInactivityTimerCommand.Execute(null);
            }
        }

        private void OnTextInput(object? sender, TextChangingEventArgs e)
        {
            ResetInactivityTimer();
        }

        private void OnMouseDown(object? sender, PointerPressedEventArgs e)
        {
            ResetInactivityTimer();
        }

        private void SendSpecialKeyToTextBox(Key sendKey)
        {
            // A raised Key.Back acts like a physical Backspace, deleting the character before the
            // caret.
            UserTextEntryBox.RaiseEvent(new KeyEventArgs() { RoutedEvent = InputElement.KeyDownEvent, Key = sendKey });
        }

        private void SendStringToTextBox(string text)
        {
            // Null or empty text is skipped, so no empty input event is raised.
            if (!string.IsNullOrEmpty(text))
            {
                UserTextEntryBox.RaiseEvent(new TextInputEventArgs() { RoutedEvent = InputElement.TextInputEvent, Text = text });
            }
        }

        private void OnCharButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Content != null)
            {
                // The button's label is the typed text; a button showing "A" inserts "A".
                SendStringToTextBox(btn.Content.ToString());
            }
        }

        private void OnBackSpaceClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            SendSpecialKeyToTextBox(Key.Back);
        }

        private void OnSpaceClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            SendStringToTextBox(" ");
        }

        private void OnClearClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            UserTextEntryBox.Clear();
        }

        private void OnControlLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (UserTextEntryBox != null)
            {
                UserTextEntryBox.Focus();
                // Set caret to end of text
                UserTextEntryBox.CaretIndex = UserTextEntryBox.Text?.Length ?? 0;
            }
        }
    }
}
