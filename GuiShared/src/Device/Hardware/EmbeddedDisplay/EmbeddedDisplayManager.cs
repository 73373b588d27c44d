/*
 * Simulates and drives an embedded character display with status LEDs as an overlay view model,
 * and decides which controller owns it. Controllers call RegisterForControl and push text through
 * their Registration; only the active, most recent registration forwards text to
 * UpdateDisplayedText. That method validates the text, stores it in LcdLines and publishes it as
 * an event. Button presses, whether from the event aggregator or from ButtonCommand, go only to
 * the active registration's controller. Unregistering the active controller hands control back to
 * the most recently registered remaining one, which re-sends its last text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using Common.EventAggregator.Events;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public class EmbeddedDisplayManager : AbstractOverlayBaseVM<IDisplayManagerBase>, IDisposable, IEmbeddedDisplayManager
    {

        #region Members
        
        private List<string> mLcdLines;

        private readonly bool mLogAllDisplayUpdates;
        #endregion //members


        #region ctors / initializers

        public EmbeddedDisplayManager(IDisplayManagerBase info, int displayLines = 4, int displayColumns = 18, int numStatusLeds = 4,
            bool logAllDisplayRequests = true) : base(info)
        {
            
            DisplayLines = displayLines;
            DisplayColumns = displayColumns;
            mLogAllDisplayUpdates = logAllDisplayRequests;

            // Each line starts as its own index as text ("0", "1", ...), so the line count is
            // fixed at DisplayLines and every later update must match it.
            LcdLines = new List<string>(DisplayLines);
            for (int i = 0; i < DisplayLines; i++)
            {
                LcdLines.Add(i.ToString());
            }


            NumStatusLeds = numStatusLeds;
            StatusLeds = new List<EmbeddedStatusLedMock>(NumStatusLeds);
            for (int i = 0; i < NumStatusLeds; i++)
            {
                StatusLeds.Add(new EmbeddedStatusLedMock());
            }

            // The command parameter must be an EmbeddedDisplayButtons value; parameters of any
            // other type are ignored, and accepted presses follow the same path as a hardware
            // button press.
            ButtonCommand = info.CommandFactory.Create(x => ButtonCommandExecute(x),
                ConditionLocations.OverlayEmbeddedDisplayButtonCommand, HandlerType.DisplayOverlay_Background, false, true);
            // Hardware button presses arrive on a background thread; Dispose removes this
            // subscription.
            Info.EventManager.GetEvent<Events.EmbeddedDisplayButtonPressEvent>()
                .Subscribe(OnEmbeddedDisplayButtonPressEvent, ThreadOption.BackgroundThread, true);



        }

        public void Dispose()
        {
            Info.EventManager.GetEvent<Events.EmbeddedDisplayButtonPressEvent>()
                .Unsubscribe(OnEmbeddedDisplayButtonPressEvent);
        }

        #endregion //ctors / initializers


        #region get/set properties

        #region display dimensions

        public int DisplayLines { get; }

        public int DisplayColumns { get; }

        #endregion //Display dimensions

        #region LCD Simulation

        public List<string> LcdLines
        {
            get { return mLcdLines; }
            private set
            {
                mLcdLines = value;
                OnPropertyChanged();
            }
        }

        #endregion // LCD Simulation

        #region Status Leds

        public int NumStatusLeds { get; }

        public List<EmbeddedStatusLedMock> StatusLeds { get; }

        #endregion // Status leds

        #region Button simulation

        public char UpArrow => (char)0x2191;
        public char RightArrow => (char)0x2192;
        public char DownArrow => (char) 0x2193;
        public char LeftArrow => (char)0x2190;

        public char LockIcon => (char) 0xE164;

        public char SelectIcon => (char) 0x25B6;

        public char BlockIcon => (char)0x25AE;
        
        public ICommand ButtonCommand { get; }

        private void ButtonCommandExecute(object x)
        {
            if (x is EmbeddedDisplayButtons buttonPressed)
            {
                Log.Write($"User Input: {buttonPressed}");
                OnEmbeddedDisplayButtonPressEvent(buttonPressed);
            }
        }

        #endregion // button simulation

        #endregion //Get/set properties


        #region methods

        /// <summary>
        /// Reads the active registration without taking the registration lock; with no registration
        /// the press is dropped. Exceptions from the controller go to the shared exception display
        /// handler.
        /// </summary>
        private void OnEmbeddedDisplayButtonPressEvent(EmbeddedDisplayButtons button)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnEmbeddedDisplayButtonPressEvent, Info,
                () =>
                {
                    mActiveRegistration?.ReportButtonPress(button);
                });
        }

        public void UpdateDisplayedText(string[] text)
        {
            // A request must have exactly as many lines as the display, with no line wider than
            // DisplayColumns. For example, with 4 lines of 18 columns, a 3-line request or one
            // containing a 19-character line is rejected and the previous text stays. A null line
            // here throws.
            if (text.Length == LcdLines.Count && text.All(t => t.Length <= DisplayColumns))
            {
                LcdLines = text.ToList();
                // Publishes a copy of the array, so later changes to the caller's array do not
                // alter what was sent.
                Info.EventManager.GetEvent<Events.EmbeddedDisplayUpdateTextEvent>().Publish(text.ToArray());
            }
            else
            {
                Log.Write(Log.Type.Exception, "display request invalid:\n" + string.Join("\n", text));
            }

            // This log runs regardless of validity, so a rejected request appears twice in the
            // log.
            if (mLogAllDisplayUpdates)
            {
                Log.Write("display request :\n" + string.Join("\n", text));
            }
        }

        public void UpdateLedState(int ledIndex, EmbeddedLedColors color)
        {
            // Indexes outside 0..NumStatusLeds-1 are ignored without error.
            if (ledIndex < NumStatusLeds && ledIndex >= 0)
            {
                StatusLeds[ledIndex].SetColor(color);
            }
        }

        public void UpdateLedStates(EmbeddedLedColors[] colors)
        {
            // A null array, or one whose length differs from NumStatusLeds, leaves every LED
            // unchanged; no partial update is made.
            if (colors != null && colors.Length == NumStatusLeds)
            {
                for (int i = 0; i < NumStatusLeds; i++)
                {
                    StatusLeds[i].SetColor(colors[i]);
                }
            }
        }
        #endregion //methods


        //use this to manage multiple requests by the same requestor to show / hide / exit out of menus.
        #region multiple controller management

        public class Registration
        {
            private EmbeddedDisplayManager mMgr;
            private IEmbeddedDisplayController mRequestor;
            /// <summary>
            /// Most recent text from the controller, kept while inactive so it can be replayed when
            /// control returns.
            /// </summary>
            private string[] mLastTextRequest;

            public Registration(EmbeddedDisplayManager mgr, IEmbeddedDisplayController requestor)
            {
                mMgr = mgr;
                mRequestor = requestor;
            }

            private bool mIsActive;

            public bool IsActive
            {
                get { return mIsActive; }
                set
                {
                    //was inactive, going active.  do a text request if we have one.
                    if (!mIsActive && value && mLastTextRequest != null)
                    {
                        // The flag is set before SetTextRequest because SetTextRequest forwards
                        // text only while IsActive is true; setting it afterwards would replay
                        // nothing.
                        mIsActive = value;
                        SetTextRequest(mLastTextRequest);
                    }

                    mIsActive = value;
                }

            }

            public void SetTextRequest(string[] text)
            {
                mLastTextRequest = text;

                // While inactive the text is only stored. mLastTextRequest keeps the caller's
                // array itself, so later edits the controller makes to that array are visible on
                // replay.
                if (IsActive)
                {
                    mMgr.UpdateTextRequest(text);
                }
            }


            public void ReportButtonPress(EmbeddedDisplayButtons button)
            {
                // After Dispose the requestor is null and presses are dropped.
                mRequestor?.OnButtonPressed(button);
            }


            public void Dispose()
            {   //unregister before setting object to null
                // The requestor is cleared first so no press reaches it during unregistering;
                // Unregister may activate another registration, which then re-sends its last text.
                mRequestor = null;
                mMgr.Unregister(this);
                mMgr = null;
            }

        }


        //we keep track of the registrations in a list, with the most recently registered one acting as the
        //display master.  <active registration> tracks which registration is the current display master.
        private readonly object mRegistrationLock = new object();

        private readonly List<Registration> mRegistrations = new List<Registration>();

        private Registration mActiveRegistration;

        /// <summary>
        /// Each call creates a new registration, even for a requestor already registered, and that
        /// registration becomes the display master. The previous one stays in the list but is
        /// deactivated. The new one has no stored text, so nothing is sent until its controller
        /// calls SetTextRequest.
        /// </summary>
        public Registration RegisterForControl(IEmbeddedDisplayController requestor)
        {
            //set the old one to non-active
            lock (mRegistrationLock)
            {
                if (mActiveRegistration != null)
                {
                    mActiveRegistration.IsActive = false;
                }

                //create a new one, add it to the list, and set it to active.
                mActiveRegistration = new Registration(this, requestor) { IsActive = true };
                mRegistrations.Add(mActiveRegistration);
                return mActiveRegistration;
            }
        }

        /// <summary>
        /// Removing an inactive registration only drops it from the list. Removing the active one
        /// promotes the last remaining entry: with A, B and C registered and C active,
        /// unregistering C makes B active and B re-sends its stored text. An emptied list leaves no
        /// active registration.
        /// </summary>
        public void Unregister(Registration registration)
        {
            lock (mRegistrationLock)
            {
                //remove it
                mRegistrations.Remove(registration);

                //if we removed the active one, find the most recent and make it active
                if (ReferenceEquals(mActiveRegistration, registration))
                {
                    mActiveRegistration = mRegistrations.LastOrDefault();
                    if (mActiveRegistration != null)
                    {
                        mActiveRegistration.IsActive = true;
                    }
                }
            }
        }

        public void UpdateTextRequest(string[] text)
        {
            UpdateDisplayedText(text);
        }


        #endregion // multiple controller management


        #region utilities

        //dooes a folloeing things:
        //limits length of text, and pads with spaces
            //if length = displayColumns, there's no room for endCapStrings, so those get ignored.
        //adds an endcap string to the end of the line on the far right.
        public string TrimLineToFit(string line, string endOverrideString = null)
        {
            string trimmedLine = line ?? string.Empty;
            if (trimmedLine.Length > DisplayColumns)  //if too long, chop it off
            {
                trimmedLine = trimmedLine.Substring(0, DisplayColumns);
            }
            else  //else pad with spaces
            {
                trimmedLine = trimmedLine.PadRight(DisplayColumns);
            }

            if (!string.IsNullOrEmpty(endOverrideString))
            {
                if (endOverrideString.Length <= DisplayColumns)  //cross referencing endCapStrings
                {
                    // Example with 18 columns: "Settings" is padded to 18 characters, then its
                    // last 2 are replaced by " X", leaving 16 characters of text plus the endcap.
                    // A 20-character line is first cut to 18 and then loses its last 2 to the
                    // endcap. An endcap longer than DisplayColumns is ignored, and one exactly
                    // DisplayColumns long replaces the whole line.
                    trimmedLine = trimmedLine.Substring(0,DisplayColumns-endOverrideString.Length) + endOverrideString;
                }
            }

            // The result is always exactly DisplayColumns characters long, and a null line becomes
            // all spaces.
            return trimmedLine;
        }

        #endregion
    }
}
