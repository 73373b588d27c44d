/*
 * Drives a column of four status icons on an attached character display, four matching two-channel
 * status LEDs, a buzzer and a backlight dimming cycle. Event-aggregator handlers run on background
 * threads and turn tool alerts, login state, service connection and battery state into one icon
 * byte and one LED color per row. The display arrives later through AssignLcdHardware, and until
 * then every send is skipped by null checks. A one-shot inactivity timer switches to low power
 * mode, and button presses or badge scans wake the unit and restart the timer, whose length
 * depends on whether someone is logged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.EventAggregator.Events;
using Common.Timers;
using GuiShared;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Events;
using KeylessEntry.Hardware.CFA835;
using ToolControlSystem.Wcf;

namespace KeylessEntry.Hardware;

internal class KeylessEntryLcdManager : IDisposable
{
    /// <summary>
    /// Used both at construction and right after hardware is assigned, giving 30 * 1000 = 30000 ms
    /// before the first dimming.
    /// </summary>
    private const int STARTUP_TO_DIMMING_SECS = 30;
    /// <summary>
    /// StartInactivityTimer picks this or the logged-in value only when no override is passed,
    /// based on login state at the moment of the reset.
    /// </summary>
    private const int LOGGED_OUT_INACTIVITY_SECS = 5;
    private const int LOGGED_IN_INACTIVITY_SECS = 30;
    /// <summary>
    /// Guarded by mInactivityTimerLock and set to null in Dispose, after which
    /// StartInactivityTimer's null-conditional Reset does nothing.
    /// </summary>
    private OneShotTimer mInactivityTimer;
    #region layout constants
    public const int STATUS_ICONS_COLUMN_INDEX = 0;

    /// <summary>
    /// Each row index is also the LED index and the slot in mStatusLedStates, so the four rows 0 to
    /// 3 must stay within that array's length of 4.
    /// </summary>
    public const int BATTERY_STATUS_ROW_INDEX = 0;
    public const int ALERT_STATUS_ROW_INDEX = 1;
    public const int SERVICE_CONNECTION_STATUS_ROW_INDEX = 2;
    public const int LOCK_STATUS_ROW_INDEX = 3;
    #endregion

    #region icon indexes
    /// <summary>
    /// Values 0 to 7 line up with the order of the glyph list built in GetInitializer, so
    /// reordering either one changes which glyph a row shows.
    /// </summary>
    public const byte LockIconByte = 0;
    public const byte UnlockedIconByte = 1;
    public const byte ServiceConnectedIconByte = 2;
    public const byte ServiceDisconnectedIconByte = 3;
    public const byte BatteryFullIconByte = 4;
    public const byte BatteryChargingIconByte = 5;
    public const byte BatteryWarningIconByte = 6;
    public const byte BatteryCriticalIconByte = 7;
    /// <summary>
    /// AlertClearIconByte is also written to the battery row to blank it when no battery monitor is
    /// known.
    /// </summary>
    public const byte AlertActiveIconByte = 33;
    public const byte AlertClearIconByte = 32;
    #endregion

    #region hardware
    /// <summary>
    /// Assigned in AssignLcdHardware and cleared only inside the shutdown callback in Dispose;
    /// every method reads it with a null check, so calls made before assignment send nothing.
    /// </summary>
    private ILcdHardware? mLcdHardware;
    private readonly IDeviceInfoBase mDeviceInfo;
    private readonly object mInactivityTimerLock = new object();
    #endregion
    
    #region custom characters
    /// <summary>
    /// Each custom glyph is eight bytes, one per pixel row; these arrays are only handed to the
    /// display through GetInitializer.
    /// </summary>
    private readonly byte[] mLockIcon =
    {
        0b00001110,
        0b00001010,
        0b00001010,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00000000,
    };

    private readonly byte[] mUnlockedIcon =
    {
        0b00111000,
        0b00101000,
        0b00101000,
        0b00001111,
        0b00001111,
        0b00001111,
        0b00001111,
        0b00000000,
    };

    private readonly byte[] mServiceConnectedIcon =
    {
        0b00011110,
        0b00100001,
        0b00001100,
        0b00010010,
        0b00000000,
        0b00001100,
        0b00000000,
        0b00000000,
    };
    private readonly byte[] mServiceDisconnectedIcon =
    {
        0b00011011,
        0b00100011,
        0b00001011,
        0b00010011,
        0b00000011,
        0b00001000,
        0b00000011,
        0b00000000,
    };

    private readonly byte[] mBatteryChargingIcon =
    {
        0b00001110,
        0b00010101,
        0b00010101,
        0b00010001,
        0b00010001,
        0b00011011,
        0b00011011,
        0b00000000,
    };
    private readonly byte[] mBatteryFullIcon =
    {
        0b00001110,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00000000,
    };
    private readonly byte[] mBatteryWarningIcon =
    {
        0b00001110,
        0b00010001,
        0b00010001,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00011111,
        0b00000000,
    };
    private readonly byte[] mBatteryCriticalIcon =
    {
        0b00001110,
        0b00010001,
        0b00010001,
        0b00010001,
        0b00010001,
        0b00011111,
        0b00011111,
        0b00000000,
    };
    #endregion

    /// <summary>
    /// Written only in SetLowPowerMode under mLcdRequestLock, but read without that lock by
    /// UpdateStatusLed and OnLcdButtonPressed.
    /// </summary>
    private bool mIsLowPowerMode = false;
    /// <summary>
    /// Holds the last color set for each row while not in low power mode; writes made during low
    /// power mode are left out.
    /// </summary>
    private EmbeddedLedColors[] mStatusLedStates = new EmbeddedLedColors[4];

    /// <summary>
    /// Serializes backlight changes against multi-line text writes so a wake or dim cannot
    /// interleave with a text update.
    /// </summary>
    private readonly object mLcdRequestLock = new();

    private readonly object mBuzzerLockObject = new object();
    /// <summary>
    /// Set under mBuzzerLockObject when a beep starts and cleared only from the completion callback
    /// of the buzzer-off command.
    /// </summary>
    private volatile bool mBuzzerActive = false;

    #region constructor to dispose

    /// <summary>
    /// Every handler is subscribed on a background thread, so they can run concurrently with each
    /// other and with the timer callback; this is why the shared state below is locked.
    /// </summary>
    public KeylessEntryLcdManager(IDeviceInfoBase deviceInfo)
    {
        mDeviceInfo = deviceInfo;
        mDeviceInfo.EventManager.GetEvent<EmbeddedDisplayUpdateTextEvent>().Subscribe(OnUpdateLcdTextRequest, ThreadOption.BackgroundThread, true);
        mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdated, ThreadOption.BackgroundThread, true);
        mDeviceInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdatedEvent, ThreadOption.BackgroundThread, true);
        mDeviceInfo.EventManager.GetEvent<ServiceConnectionStatusUpdatedEvent>().Subscribe(OnServiceConnectionStatusChanged, ThreadOption.BackgroundThread, true);
        mDeviceInfo.EventManager.GetEvent<BatteryStatusNoteableChangeEvent>().Subscribe(OnBatteryStatusNoteableChangeEvent, ThreadOption.BackgroundThread, true);
        mDeviceInfo.EventManager.GetEvent<BuzzerRequestEvent>().Subscribe(OnBuzzerRequestEvent, ThreadOption.BackgroundThread, true);
        mDeviceInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceivedEvent, ThreadOption.BackgroundThread, true);

        // Created with the startup period; later calls to StartInactivityTimer reset it with
        // either the same period or a login-dependent one.
        mInactivityTimer = new OneShotTimer(OnInactivityTimerExpired, STARTUP_TO_DIMMING_SECS * 1000);
    }

    /// <summary>
    /// The timer is stopped and nulled under its lock before the display is shut down, so a late
    /// reset cannot restart it. The button handler is detached first, and the display is disposed
    /// only when its shutdown callback runs.
    /// </summary>
    public void Dispose()
    {
        mDeviceInfo.EventManager.GetEvent<EmbeddedDisplayUpdateTextEvent>().Unsubscribe(OnUpdateLcdTextRequest);
        mDeviceInfo.EventManager.GetEvent<ServiceConnectionStatusUpdatedEvent>().Unsubscribe(OnServiceConnectionStatusChanged);
        mDeviceInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdatedEvent);
        mDeviceInfo.EventManager.GetEvent<BatteryStatusNoteableChangeEvent>().Unsubscribe(OnBatteryStatusNoteableChangeEvent);
        mDeviceInfo.EventManager.GetEvent<BuzzerRequestEvent>().Unsubscribe(OnBuzzerRequestEvent);

        lock (mInactivityTimerLock)
        {
            if (mInactivityTimer != null)
            {
                mInactivityTimer.Stop();
                mInactivityTimer.Dispose();
                mInactivityTimer = null;
            }
        }

        if (mLcdHardware != null)
        {
            mLcdHardware.ButtonPressedEvent -= OnLcdButtonPressed;
            mLcdHardware.Shutdown(r =>
            {
                mLcdHardware.Dispose();
                mLcdHardware = null;
            });
        }
    }
    #endregion

    #region externally invoked functions

    /// <summary>
    /// Returns the eight custom glyphs only while no display is assigned, and null afterwards, so
    /// the caller must request it before AssignLcdHardware.
    /// </summary>
    public CFA835.Initializer? GetInitializer()
    {
        if (mLcdHardware == null)
        {
            return new CFA835.Initializer(new[]
            {
                mLockIcon,
                mUnlockedIcon,
                mServiceConnectedIcon,
                mServiceDisconnectedIcon,
                mBatteryFullIcon,
                mBatteryChargingIcon,
                mBatteryWarningIcon,
                mBatteryCriticalIcon,
            }.ToList());
        }

        return null;
    }

    /// <summary>
    /// Hooks button presses, clears the screen and redraws all four rows from current state.
    /// Service status is taken from whether ServiceInterface exists, and the lock row is shown as
    /// logged out and locked. Alert state comes from the database, and the battery row is blanked
    /// because no monitor is passed. Passing null leaves the manager without a display.
    /// </summary>
    public void AssignLcdHardware(ILcdHardware? hardware)
    {
        mLcdHardware = hardware;

        if (mLcdHardware != null)
        {
            mLcdHardware.ButtonPressedEvent += OnLcdButtonPressed;

            mLcdHardware.SendCommandToDevice(new ClearDisplayCommand());

            UpdateServiceConnectionStatus(mDeviceInfo.ServiceInterface != null);
            // Shows the lock glyph (LockIconByte) with a green LED, the same as for a locked state
            // with nobody logged in.
            UpdateIsLockedStatus(false, true);
            UpdateDeviceAlertStatus();
            UpdateDeviceBatteryStatus(null);

            StartInactivityTimer(STARTUP_TO_DIMMING_SECS);
        }
    }
    #endregion

    /// <summary>
    /// in low power mode, the screen backlight and button backlights are both turned off
    ///
    /// in low power mode, any button press or badge scan will "reset the hardware" so that it returns to normal full power mode and acts normally until another inactivity timeout is had.  This timeout can be 5 seconds or 30 seconds depending on
    /// whether or not there is a person logged in.
    /// </summary>
    public void SetLowPowerMode(bool isLowPowerMode)
    {
        // Acts only on a real change. Waking restarts the inactivity timer, while entering low
        // power does not, so the unit stays dim until a button press or scan. mInactivityTimerLock
        // is taken while mLcdRequestLock is held.
        lock (mLcdRequestLock)
        {
            if (isLowPowerMode != mIsLowPowerMode)
            {
                mIsLowPowerMode = isLowPowerMode;

                var hw = mLcdHardware;
                if (hw != null)
                {
                    // Low power sends 0 for both backlight values and normal mode sends 10 for
                    // both, e.g. SetBackLightCommand(10, 10) on wake.
                    byte value = (byte)(mIsLowPowerMode ? 0 : 10);
                    hw.SendCommandToDevice(new SetBackLightCommand(value, value));
                }

                if (!isLowPowerMode)
                    StartInactivityTimer();
            }
        }
    }

    /// <summary>
    /// Refreshes the alert row only when the updated tool ids include this device's ToolId; a null
    /// list or a missing device or tool id is ignored.
    /// </summary>
    private void OnToolUpdated(List<int> list)
    {
        if (list != null && mDeviceInfo.Device?.ToolId is int toolId && list.Contains(toolId))
        {
            UpdateDeviceAlertStatus();
        }
    }

    private void UpdateDeviceAlertStatus()
    {
        bool isAlerted = true;//unless proven otherwise assume alerted

        // Without a database connection string or a device, the row keeps the alerted default,
        // showing the active alert icon and a red LED.
        if (mDeviceInfo.DbConnectionString != null && mDeviceInfo.Device != null)
            isAlerted = DeviceStatusHelper.IsDeviceStatusAlerted(mDeviceInfo, mDeviceInfo.Device?.ToolId ?? -1);

        UpdateStatusIcon(ALERT_STATUS_ROW_INDEX, isAlerted
            ? AlertActiveIconByte
            : AlertClearIconByte);

        UpdateStatusLed(ALERT_STATUS_ROW_INDEX, isAlerted
            ? EmbeddedLedColors.Red
            : EmbeddedLedColors.None);
    }

    private void OnBatteryStatusNoteableChangeEvent(BatteryStatusMonitor batteryMonitor)
    {
        UpdateDeviceBatteryStatus(batteryMonitor);
    }

    /// <summary>
    /// The checks run in priority order: charging, then critical, then warning, then full. For
    /// example, a monitor reporting Critical with one battery charging shows the charging icon and
    /// a green LED. A null monitor blanks the row and turns its LED off.
    /// </summary>
    private void UpdateDeviceBatteryStatus(BatteryStatusMonitor? batteryMonitor)
    {
        if (batteryMonitor != null)
        {
            bool anyChargingBatteries = batteryMonitor.BatteryCollection.Any(b => b.BatteryState == ToolControlSystem.Enums.BatteryState.Charging);
            bool hasAcPower = batteryMonitor.Status?.AC_Present ?? false;
            bool isWarning = batteryMonitor.BatteryStatus == BatteryStatusMonitor.BatteryStatusStates.Warning;
            bool isCritical = batteryMonitor.BatteryStatus == BatteryStatusMonitor.BatteryStatusStates.Critical;

            byte batteryIconCode;
            EmbeddedLedColors batteryLedColor;

            if (anyChargingBatteries)
            {
                batteryLedColor = EmbeddedLedColors.Green;
                batteryIconCode = BatteryChargingIconByte;
            }
            else if (isCritical)
            {
                batteryLedColor = EmbeddedLedColors.Red;
                batteryIconCode = BatteryCriticalIconByte;
            }
            else if (isWarning)
            {
                batteryLedColor = EmbeddedLedColors.Amber;
                batteryIconCode = BatteryWarningIconByte;
            }
            else
            {
                batteryLedColor = EmbeddedLedColors.Green;
                batteryIconCode = BatteryFullIconByte;
            }

            UpdateStatusIcon(BATTERY_STATUS_ROW_INDEX, batteryIconCode);
            UpdateStatusLed(BATTERY_STATUS_ROW_INDEX, batteryLedColor);
        }
        else
        {
            UpdateStatusIcon(BATTERY_STATUS_ROW_INDEX, AlertClearIconByte);//empty character
            UpdateStatusLed(BATTERY_STATUS_ROW_INDEX, EmbeddedLedColors.None);
        }
    }

    private void OnServiceConnectionStatusChanged(bool isConnected)
    {
        UpdateServiceConnectionStatus(isConnected);
    }

    /// <summary>
    /// Connected shows the connected glyph with a green LED; disconnected shows the disconnected
    /// glyph with a red LED.
    /// </summary>
    private void UpdateServiceConnectionStatus( bool isConnected)
    {
        UpdateStatusIcon(SERVICE_CONNECTION_STATUS_ROW_INDEX, isConnected
            ? ServiceConnectedIconByte
            : ServiceDisconnectedIconByte);

        UpdateStatusLed(SERVICE_CONNECTION_STATUS_ROW_INDEX, isConnected
                ? EmbeddedLedColors.Green
                : EmbeddedLedColors.Red);
    }

    /// <summary>
    /// Restarts the timer with the period for the new login state and redraws the lock row as
    /// locked when nobody is logged in or the login is non-standard. It does not leave low power
    /// mode by itself.
    /// </summary>
    private void OnCurrentEmployeeUpdatedEvent(WcfEmployee _)
    {
        StartInactivityTimer();

        UpdateIsLockedStatus(mDeviceInfo.IsEmployeeLoggedIn, !mDeviceInfo.IsEmployeeLoggedIn || mDeviceInfo.HardwareLayerBase.IsNonStandardLogIn);
    }

    private void UpdateIsLockedStatus(bool isLoggedIn, bool isLocked)
    {
        // Locked and logged in gives 95 with a red LED, locked and logged out gives the lock glyph
        // with green, and unlocked gives the unlocked glyph with amber whatever the login state.
        byte iconCode = isLocked? isLoggedIn ? (byte)95 : LockIconByte : UnlockedIconByte;

        EmbeddedLedColors ledColor = isLocked ? isLoggedIn ? EmbeddedLedColors.Red : EmbeddedLedColors.Green : EmbeddedLedColors.Amber;

        UpdateStatusIcon(LOCK_STATUS_ROW_INDEX, iconCode);
        UpdateStatusLed(LOCK_STATUS_ROW_INDEX, ledColor);
    }

    private void UpdateStatusIcon(int iconIndex, byte iconValue)
    {
        // Writes a single byte at column 0 of the given row; text lines start at column 2, so they
        // never overwrite it.
        mLcdHardware?.SendCommandToDevice(new SetDisplayTextCommand(0, iconIndex, new[] { iconValue }));
    }

    /// <summary>
    /// Every caller in this class keeps setWhenLowPowerMode at true, so LEDs are still updated in
    /// low power mode; only the stored state in mStatusLedStates is skipped. Each LED gets two
    /// commands, one for each channel flag. Red lights only the true channel, Green only the false
    /// channel, and Amber lights both. The color is then mirrored to EmbeddedDisplay if one exists.
    /// </summary>
    private void UpdateStatusLed(int ledIndex, EmbeddedLedColors newColor, bool setWhenLowPowerMode = true)
    {
        if (!mIsLowPowerMode)
        {
            mStatusLedStates[ledIndex] = newColor;
        }

        if (mIsLowPowerMode && !setWhenLowPowerMode)
            return;

        // Both branches yield 10, so LED brightness is the same in either mode.
        byte brightness = (byte)(mIsLowPowerMode ? 10 : 10);

        byte containingColorBrightness;
        byte otherColorBrightness;

        switch (newColor)
        {
            case EmbeddedLedColors.None:
                containingColorBrightness = 0;
                otherColorBrightness = 0;
                break;
            case EmbeddedLedColors.Red:
                containingColorBrightness = brightness;
                otherColorBrightness = 0;
                break;
            case EmbeddedLedColors.Green:
                containingColorBrightness = 0;
                otherColorBrightness = brightness;
                break;
            case EmbeddedLedColors.Amber:
                containingColorBrightness = brightness;
                otherColorBrightness = brightness;
                break;
            default:
                containingColorBrightness = 0;
                otherColorBrightness = 0;
                break;
        }

        mLcdHardware?.SendCommandToDevice(new SetLedCommand(ledIndex, false,
            otherColorBrightness));
        mLcdHardware?.SendCommandToDevice(new SetLedCommand(ledIndex, true,
            containingColorBrightness));

        mDeviceInfo.EmbeddedDisplay?.UpdateLedState(ledIndex, newColor);
    }

    /// <summary>
    /// The logout monitor is reset before anything else. In low power mode the press only wakes the
    /// unit and is not published, so the first press after dimming does not reach listeners.
    /// Otherwise the timer restarts and the button is published.
    /// </summary>
    private void OnLcdButtonPressed(EmbeddedDisplayButtons button)
    {
        AbstractLogoutMonitor.Reset(false);//require the logout timer to start over from physical unit indications

        if (mIsLowPowerMode)
        {
            SetLowPowerMode(false);
        }
        else
        {
            StartInactivityTimer();
            mDeviceInfo.EventManager.GetEvent<EmbeddedDisplayButtonPressEvent>().Publish(button);
        }
    }

    /// <summary>
    /// Line i goes to row i starting at column 2, encoded with the display's own ByteEncoding.
    /// Empty strings are skipped, so that row keeps its previous text rather than being cleared.
    /// </summary>
    private void OnUpdateLcdTextRequest(string[] textLines)
    {
        if (mLcdHardware != null)
        {
            lock (mLcdRequestLock)
            {
                for (int i = 0; i < textLines.Length; i++)
                {
                    if (textLines[i].Length > 0)
                    {
                        mLcdHardware.SendCommandToDevice(new SetDisplayTextCommand(2, i,
                            mLcdHardware.ByteEncoding.GetBytes(textLines[i])));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// The argument is ignored. A request arriving while a beep is active is dropped, not queued,
    /// and the flag is claimed under the lock so only one caller proceeds.
    /// </summary>
    private void OnBuzzerRequestEvent(int buzzerOn)
    {
        try
        {
            lock (mBuzzerLockObject)
            {
                if (mBuzzerActive)//run previous buzzer until it ends then change state
                    return;

                mBuzzerActive = true;
            }

            PlayBuzzer();
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
    }

    /// <summary>
    /// Turns the buzzer on at 100 and uses a fresh one-shot timer to turn it off after 1000 ms.
    /// </summary>
    private void PlayBuzzer()
    {
        Log.Write("Playing buzzer");
        StartBuzzer();
        new OneShotTimer(StopBuzzer, 1000).Start();
    }

    private void StartBuzzer()
    {
        if (mLcdHardware != null)
        {
            mLcdHardware.SendCommandToDevice(new SetBuzzerStateCommand(100));
        }
    }

    /// <summary>
    /// The off command's completion callback clears mBuzzerActive, which is what allows the next
    /// buzzer request to play.
    /// </summary>
    private void StopBuzzer()
    {
        if (mLcdHardware != null)
        {
            mLcdHardware.SendCommandToDevice(new SetBuzzerStateCommand(0, r =>
            {
                lock (mBuzzerLockObject)
                {
                    mBuzzerActive = false;
                }
            } ));
        }
    }

    /// <summary>
    /// a user badge scan represents "activity": the unit wakes up from low power mode and the inactivity timer starts over.
    /// </summary>
    private void OnUserScanReceivedEvent(UserScanData _)
    {
        // When the unit was already awake, SetLowPowerMode(false) does nothing, so the explicit
        // restart that follows is what extends the timer.
        SetLowPowerMode(false);
        StartInactivityTimer();
    }

    #region inactivity Methods

    /// <summary>
    /// With no override, the period is 30 s when logged in and 5 s when logged out; for example, a
    /// logged-out reset sets 5 * 1000 = 5000 ms.
    /// </summary>
    private void StartInactivityTimer(int? timeOverrideSeconds = null)
    {
        lock (mInactivityTimerLock)
        {
            mInactivityTimer?.Reset((timeOverrideSeconds ?? (mDeviceInfo.IsEmployeeLoggedIn
                ? LOGGED_IN_INACTIVITY_SECS
                : LOGGED_OUT_INACTIVITY_SECS)) * 1000);
        }
    }

    /// <summary>
    /// Only dims; nothing restarts the timer here, so it stays idle until a button press, badge
    /// scan or employee update resets it.
    /// </summary>
    private void OnInactivityTimerExpired()
    {
        SetLowPowerMode(true);
    }
    #endregion
}
