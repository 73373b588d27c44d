using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using GuiShared.Device.Hardware.EmbeddedDisplay;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// Overlay for entering text on a keyboard. This screen takes up the entire keyboard view and will not allow any
    /// interaction with other elements.
    /// </summary>
    public class TouchScreenKeyboardOverlayVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        #region Members
        /// <summary>
        /// Callback method when value is selected
        /// </summary>
        private Action<string> mCallback;
        /// <summary>
        /// Index into the current char-set lists and the shift symbol list. It wraps to 0 after the
        /// last entry, so all four row lists must have at least as many entries as the symbol list.
        /// </summary>
        private int mShiftIndex;
        private readonly Func<string, bool> mValidator;
        private readonly Func<string, bool> mByCharValidator;
        #endregion

        #region Constants
        /// <summary>
        /// Default max length for the text field.
        /// </summary>
        public const int DEFAULT_MAX_CHARACTERS = 256;
        #endregion

        #region Private Members
        /// <summary>
        /// Display controller for the text entry shown on the LCD
        /// </summary>
        private EmbeddedDisplayControllerTextEntry mDisplayController;
        private List<IEnumerable<char>> mCharSetsRow1;
        private List<IEnumerable<char>> mCharSetsRow2;
        private List<IEnumerable<char>> mCharSetsRow3;
        private List<IEnumerable<char>> mCharSetsRow4;
        private List<string> mShiftKeySymbolSet;
        private bool mTextIsHidden;
        private bool mIsValid;
        #endregion

        #region Constructors (public)

        /// <summary>
        /// Constructs a full keyboard keyboard view model
        /// </summary>
        /// <param name="info">Objects needed to construct a VM</param>
        /// <param name="keySet">The layout of the keyboard.</param>
        /// <param name="userPrompt">A prompt for what to enter in the keyboard</param>
        /// <param name="initialValue">Initial value for the keyboard</param>
        /// <param name="callback">Called when the value has been entered. Argument is the value entered. Returns
        /// null if the user cancels. NOTE that this method does not get called if another overlay occurs.</param>
        /// <param name="hideText">True to show the option to hide the entered text.</param>
        /// <param name="maxLength">Maximum length of the text</param>
        /// <param name="inactivityTimeoutSeconds">Seconds to wait before exiting screen due to inactivity</param>
        public TouchScreenKeyboardOverlayVM(IDisplayManagerBase info, TouchScreenKeyboardKeySets keySet,
          string userPrompt, string initialValue, Action<string> callback, bool hideText, int maxLength = DEFAULT_MAX_CHARACTERS, int inactivityTimeoutSeconds=0)
          : this(info, keySet, userPrompt, initialValue, maxLength, callback, hideText, null, null, inactivityTimeoutSeconds)
        {
        }

        /// <summary>
        /// Constructs a full keyboard keyboard view model
        /// </summary>
        /// <param name="info">Objects needed to construct a VM</param>
        /// <param name="keySet">The layout of the keyboard.</param>
        /// <param name="userPrompt">A prompt for what to enter in the keyboard</param>
        /// <param name="initialValue">Initial value for the keyboard</param>
        /// <param name="callback">Called when the value has been entered. Argument is the value entered. Returns
        /// null if the user cancels. NOTE that this method does not get called if another overlay occurs.</param>
        /// <param name="maxLength">Maximum length of the text</param>
        /// <param name="validator">Optional: A validator that validates the text and returns true if it is valid.</param>
        /// <param name="byCharValidator">Optional: An additional character-by-character validator that returns true
        /// if the character is valid for the text. This will prevent invalid characters from being entered. This
        /// validator should only be used with the Full Keyboard (QWERTY).</param>
        /// <param name="inactivityTimeoutSeconds">Seconds to wait before exiting screen due to inactivity</param>
        public TouchScreenKeyboardOverlayVM(IDisplayManagerBase info, TouchScreenKeyboardKeySets keySet,
          string userPrompt, string initialValue, Action<string> callback, int maxLength = DEFAULT_MAX_CHARACTERS,
          Func<string, bool> validator = null, Func<string, bool> byCharValidator = null, int inactivityTimeoutSeconds = 0)
          : this(info, keySet, userPrompt, initialValue, maxLength, callback, false, validator, byCharValidator, inactivityTimeoutSeconds)
        {
        }
        #endregion

        #region Constructors (private)

        /// <summary>
        /// Constructs a full keyboard keyboard view model
        /// </summary>
        /// <param name="info">Objects needed to construct a VM</param>
        /// <param name="keySet">The layout of the keyboard.</param>
        /// <param name="userPrompt">A prompt for what to enter in the keyboard</param>
        /// <param name="initialValue">Initial value for the keyboard</param>
        /// <param name="maxLength">Maximum length of the text</param>
        /// <param name="callback">Called when the value has been entered. Argument is the value entered. Returns
        /// null if the user cancels. NOTE that this method does not get called if another overlay occurs.</param>
        /// <param name="hideText">True to show the option to hide the entered text.</param>
        /// <param name="validator">Optional: A validator that validates the text and returns true if it is valid.</param>
        /// <param name="byCharValidator">Optional: An additional character-by-character validator that returns true
        /// if the character is valid for the text. This will prevent invalid characters from being entered. This
        /// validator should only be used with the Full Keyboard (QWERTY).</param>
        /// <param name="inactivityTimeoutSeconds">Seconds to wait before exiting screen due to inactivity</param>
        private TouchScreenKeyboardOverlayVM(IDisplayManagerBase info, TouchScreenKeyboardKeySets keySet,
          string userPrompt, string initialValue, int maxLength, Action<string> callback, bool hideText = false, 
          Func<string, bool> validator = null, Func<string, bool> byCharValidator = null, int inactivityTimeoutSeconds = 0)
          : base(info, inactivityTimeoutSeconds)
        {
            // The validators are read from the Text setter, so they must be assigned before Text
            // is set further down or the initial value would skip validation.
            mValidator = validator;
            mByCharValidator = byCharValidator;
            // SupportsHideText also enables the show/hide command created below, so it must be set
            // before that command is built.
            SupportsHideText = hideText;
            TextIsHidden = hideText;
            // ForceUpperCase is read by the Text setter, so it must be assigned before the initial
            // Text is applied.
            ForceUpperCase = (keySet == TouchScreenKeyboardKeySets.SerialNumberEntry);

            // Setup the keyset.
            KeySetInit(keySet);
            UserPrompt = userPrompt;
            mShiftIndex = 0;

            mCallback = callback;

            // A null initial value becomes empty because the Text setter calls ToUpperInvariant
            // for serial entry and the hidden display uses mText.Length.
            Text = initialValue ?? string.Empty;
            MaxLength = maxLength;

            CancelCommand = info.CommandFactory.Create(x => CancelCommandExecute(), ConditionLocations.DisplayOverlay_Cancel,
              HandlerType.DisplayOverlay_Background);
            // The accept command is enabled only while IsValid is true, so an initial value that
            // fails the validator starts with accept disabled.
            AcceptCommand = info.CommandFactory.Create(x => AcceptCommandExecute(x), this, x => x.IsValid, x => x,
              ConditionLocations.DisplayOverlay_Accept, HandlerType.DisplayOverlay_Background);
            ShiftCommand = info.CommandFactory.Create(x => ShiftCommandExecute(), ConditionLocations.DisplayOverlay_TextEntry_Shift,
              HandlerType.DisplayOverlay_Background, true, ShiftKeySupported);
            ToggleShowHideTextCommand = info.CommandFactory.Create(x => ToggleShowHideTextCommandExecute(),
              ConditionLocations.DisplayOverlay_TextEntry_ShowHide, HandlerType.DisplayOverlay_Background, true, SupportsHideText);

            // The LCD controller exists only when there is an embedded display; every use of
            // mDisplayController goes through a null check.
            if(info.EmbeddedDisplay != null)
            {
                // Built last so GetDisplayControllerText sees the final Text and TextIsHidden.
                // Setting those earlier calls UpdateDisplayController, but mDisplayController is
                // still null then, so those calls do nothing.
                mDisplayController = new EmbeddedDisplayControllerTextEntry(info, CancelCommand, AcceptCommand,
                    userPrompt, GetDisplayControllerText());
            }
        }
        #endregion

        #region Key set methods

        /// <summary>
        /// Handles the initialization for each key set type.
        /// </summary>
        /// <param name="keySet">Identifies the key set type to initialize for.</param>
        private void KeySetInit(TouchScreenKeyboardKeySets keySet)
        {
            switch (keySet)
            {
                case TouchScreenKeyboardKeySets.FullKeyboard:
                    FullKeyboardCharSetInit();
                    break;
                case TouchScreenKeyboardKeySets.SerialNumberEntry:
                    SerialNumberCharSetInit();
                    break;
                case TouchScreenKeyboardKeySets.TenKey:
                    TenKeyCharSetInit();
                    break;
                default:
                    // Any key set without an init method fails here, at construction, rather than
                    // leaving the char-set lists null.
                    throw new NotImplementedException($"Keyset {keySet} not implemented");
            }
        }

        /// <summary>
        /// Sets up the keys for a serial number entry in the Touch Screen Keyboard. This only runs from 
        /// within the class and is not intended to be run publically 
        /// </summary>
        private void SerialNumberCharSetInit()
        {
            // Serial number entry has a single uppercase set, so shift is disabled and index 0 is
            // the only valid index.
            ShiftKeySupported = false;
            mShiftIndex = 0;
            mCharSetsRow1 = new List<IEnumerable<char>> { "0123456789".ToCharArray() };
            mCharSetsRow2 = new List<IEnumerable<char>> { "QWERTYUP".ToCharArray() };
            mCharSetsRow3 = new List<IEnumerable<char>> { "ASDFGHJKL".ToCharArray() };
            mCharSetsRow4 = new List<IEnumerable<char>> { "ZXCVBNM".ToCharArray() };
            // A single empty symbol keeps the symbol list the same length as the row lists, so
            // ShiftKeySymbol at index 0 stays valid.
            mShiftKeySymbolSet = new List<string>() { string.Empty };
        }

        /// <summary>
        /// Sets up the keys for a ten key entry in the Touch Screen Keyboard. This only runs from 
        /// within the class and is not intended to be run publicly 
        /// </summary>
        private void TenKeyCharSetInit()
        {
            // Only this init sets UseTenKeyFormat; the other key sets leave its default false.
            UseTenKeyFormat = true;
            ShiftKeySupported = false;
            mShiftIndex = 0;
            mCharSetsRow1 = new List<IEnumerable<char>> { "789".ToCharArray() };
            mCharSetsRow2 = new List<IEnumerable<char>> { "456".ToCharArray() };
            mCharSetsRow3 = new List<IEnumerable<char>> { "123".ToCharArray() };
            mCharSetsRow4 = new List<IEnumerable<char>> { "0".ToCharArray() };
            mShiftKeySymbolSet = new List<string>() { string.Empty };
        }

        /// <summary>
        /// Sets up the keys for a full qwerty keyboard entry in the Touch Screen Keyboard. This only runs from 
        /// within the class and is not intended to be run publically 
        /// </summary>
        private void FullKeyboardCharSetInit()
        {
            ShiftKeySupported = true;
            mShiftIndex = 0;
            var keypadrow1 = GUIStrings.KeypadRow1;
            // Each row list holds three sets in shift order: lowercase, uppercase, then the
            // alternate symbol row. For example, shift index 1 selects the uppercase rows.
            mCharSetsRow1 = new List<IEnumerable<char>>
            {
                keypadrow1.ToLowerInvariant().ToCharArray(),
                keypadrow1.ToUpperInvariant().ToCharArray(),
                GUIStrings.KeypadRow1Alt.ToCharArray()
            };

            var keypadrow2 = GUIStrings.KeypadRow2;
            mCharSetsRow2 = new List<IEnumerable<char>>
            {
                keypadrow2.ToLowerInvariant().ToCharArray(),
                keypadrow2.ToUpperInvariant().ToCharArray(),
                GUIStrings.KeypadRow2Alt.ToCharArray()
            };

            var keypadrow3 = GUIStrings.KeypadRow3;
            mCharSetsRow3 = new List<IEnumerable<char>>
            {
                keypadrow3.ToLowerInvariant().ToCharArray(),
                keypadrow3.ToUpperInvariant().ToCharArray(),
                GUIStrings.KeypadRow3Alt.ToCharArray()
            };

            var keypadrow4 = GUIStrings.KeypadRow4;
            mCharSetsRow4 = new List<IEnumerable<char>>
            {
                keypadrow4.ToLowerInvariant().ToCharArray(),
                keypadrow4.ToUpperInvariant().ToCharArray(),
                GUIStrings.KeypadRow4Alt.ToCharArray()
            };
            // Each symbol names the layout the next shift press goes to, not the current one. At
            // index 0 (lowercase) it shows the uppercase symbol, and at index 2 (symbols) it shows
            // the lowercase symbol.
            mShiftKeySymbolSet = new List<string>()
            {
                GUIStrings.KeyboardUpperCaseSymbol,
                GUIStrings.KeyboardSymbolsSymbol,
                GUIStrings.KeyboardLowerCaseSymbol,
            };
        }
        #endregion

        #region Key set properties

        public bool UseTenKeyFormat { get; private set; } = false;
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the set of keys for row one.
        /// </summary>
        public IEnumerable<char> CharSetRow1Current => mCharSetsRow1?[mShiftIndex];

        /// <summary>
        /// Gets the set of keys for row two.
        /// </summary>
        public IEnumerable<char> CharSetRow2Current => mCharSetsRow2?[mShiftIndex];

        /// <summary>
        /// Gets the set of keys for row three.
        /// </summary>
        public IEnumerable<char> CharSetRow3Current => mCharSetsRow3?[mShiftIndex];

        /// <summary>
        /// Gets the set of keys for row four.
        /// </summary>
        public IEnumerable<char> CharSetRow4Current => mCharSetsRow4?[mShiftIndex];

        /// <summary>
        /// Gets the symbol for the keyboard, identifying the current selected symbol set.
        /// </summary>
        public string ShiftKeySymbol => mShiftKeySymbolSet?[mShiftIndex];
        /// <summary>
        /// Gets the command to cancel the keyboard.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Gets the command to accept the text in the keyboard and return it to <see cref="mCallback"/>.
        /// </summary>
        public ICommand AcceptCommand { get; }

        /// <summary>
        /// Gets the command to switch to the next char layout in the list.
        /// </summary>
        public ICommand ShiftCommand { get; }

        /// <summary>
        /// Gets the command to toggle show/hide text.
        /// </summary>
        public ICommand ToggleShowHideTextCommand { get; }

        /// <summary>
        /// Gets the max length for the text
        /// </summary>
        public int MaxLength { get; }

        /// <summary>
        /// Gets whether the shift key is supported by the current key set.
        /// </summary>
        public bool ShiftKeySupported { get; private set; }

        /// <summary>
        /// Gets the prompt for what to enter into the keyboard
        /// </summary>
        public string UserPrompt { get; }

        /// <summary>
        /// Gets whether the show/hide text option exists
        /// </summary>
        public bool SupportsHideText { get; }

        /// <summary>
        /// Gets whether the user input characters should be forced to upper case.
        /// This is specifically used for Serial Number entry, which only contains numbers and uppercase characters as user input
        /// </summary>
        public bool ForceUpperCase { get; }

        /// <summary>
        /// Gets whether the text is hidden by asterisks like a password. The
        /// <see cref="Text"/> actually gets hidden if this returns <see langword="true"/>.
        /// The <see cref="Text"/> still contains the actual text.
        /// </summary>
        public bool TextIsHidden
        {
            get { return mTextIsHidden; }
            set
            {
                mTextIsHidden = value;
                OnPropertyChanged(nameof(TextIsHidden));
                UpdateDisplayController();
            }
        }

        /// <summary>
        /// Gets the user entered value
        /// </summary>
        public string Text
        {
            get { return mText; }
            set
            {
                // A null value throws here when ForceUpperCase is true. For example, "ab12" is
                // stored as "AB12" in serial-number mode.
                var finalValue = (ForceUpperCase) ? value.ToUpperInvariant() : value;

                // Check the by character validator
                if(mByCharValidator?.Invoke(finalValue) ?? true)
                {
                    mText = finalValue;
                    // With no validator, any text counts as valid, including the empty string.
                    IsValid = mValidator?.Invoke(finalValue) ?? true;
                    UpdateDisplayController();
                }

                OnPropertyChanged(nameof(Text));
            }
        }
        private string mText = string.Empty;
        private readonly object mInvokeCallbackLock = new object();

        /// <summary>
        /// Handles updating the text on the display controller and
        /// hiding the characters if needed
        /// </summary>
        private void UpdateDisplayController()
        {
            mDisplayController?.UpdateDisplayedText(GetDisplayControllerText());
        }

        /// <summary>
        /// Gets the display controller text, hiding the text if we need to.
        /// </summary>
        /// <returns></returns>
        private string GetDisplayControllerText()
        {
            // Masked output keeps the length. For example, "abc" is shown as "***" while Text
            // still holds "abc".
            return (TextIsHidden) ? new string('*', mText.Length) : mText;
        }

        /// <summary>
        /// Gets whether the entered value is valid. If the entered value is valid, the accept button is enabled.
        /// </summary>
        public bool IsValid
        {
            get { return mIsValid; }
            set
            {
                // Raises the event only when the value changes, because the setter runs on every
                // accepted keystroke.
                if(mIsValid != value)
                {
                    mIsValid = value;
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }
        #endregion

        #region Commands
        private void CancelCommandExecute()
        {
            // Null tells the callback that the user cancelled.
            Finish(null);
        }

        /// <summary>
        /// Accepts the entered text and calls <see cref="mCallback"/> with <see cref="Text"/>.
        /// </summary>
        /// <param name="a">The command parameter to the accept command. This is passed in but is not used.</param>
        protected virtual void AcceptCommandExecute(object a)
        {
            Finish(Text);
        }

        /// <summary>
        /// Goes the the next text character layout.
        /// </summary>
        private void ShiftCommandExecute()
        {
            mShiftIndex++;

            // Wraps using the symbol list's count. With the full keyboard the index cycles 0, 1,
            // 2, 0; with the single-set layouts it stays at 0.
            if(mShiftIndex > (mShiftKeySymbolSet.Count - 1))
            {
                mShiftIndex = 0;
            }

            OnPropertyChanged(nameof(ShiftKeySymbol));
            OnPropertyChanged(nameof(CharSetRow1Current));
            OnPropertyChanged(nameof(CharSetRow2Current));
            OnPropertyChanged(nameof(CharSetRow3Current));
            OnPropertyChanged(nameof(CharSetRow4Current));
        }

        /// <summary>
        /// Handles toggling the value of <see cref="TextIsHidden"/>.
        /// </summary>
        private void ToggleShowHideTextCommandExecute()
        {
            TextIsHidden = !TextIsHidden;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Ends the overlay and invokes the callback with the selected value
        /// </summary>
        /// <param name="result">Result from the overlay</param>
        protected void Finish(string result)
        {
            // OnFinished runs first, so on a Timeout or OtherOverlay finish type the callback may
            // already have received null. The lock and clear in InvokeCallbackProtected then turn
            // this second call into a no-op.
            OnFinished();
            InvokeCallbackProtected(result);
        }

        /// <summary>
        /// Handles cancelling the keyboard.
        /// </summary>
        protected override void OnFinished()
        {
            if(mDisplayController != null)
            {
                mDisplayController.Dispose();
                mDisplayController = null;
            }

            // Accept and cancel deliver their own result through Finish. Only these two ways of
            // closing need a null result sent here.
            if(FinishType == OverlayFinishTypes.Timeout
                || FinishType == OverlayFinishTypes.OtherOverlay)
            {
                // If we closed the overlay without calling the accept or cancel commands,
                // just call the callback with null since the user didn't finish the operation.
                InvokeCallbackProtected(null);
            }

            base.OnFinished();
        }

        /// <summary>
        /// Protected method to call the callback with the specified value
        /// </summary>
        /// <param name="result">null, or contents of the final text</param>
        private void InvokeCallbackProtected(string result)
        {
            // The callback is cleared inside the lock, so it runs at most once even when Finish
            // and OnFinished both try to invoke it.
            lock(mInvokeCallbackLock)
            {
                mCallback?.Invoke(result);
                mCallback = null;
            }
        }
        #endregion
    }
}
