/*
 * Brings up the LCD on its serial port and reports the outcome as a ConditionInfo through the
 * callback given to Start. It first asks the device to reload its boot settings, then reads back
 * the second display row; if that row still holds the expected splash line, further setup is
 * skipped. Otherwise a queue of commands is filled and sent one at a time, each reply landing in
 * OnCommandResponse, which sends the next until the queue empties or a reply fails.
 * InitializedHardware is set only on success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Common;
using GuiShared.Device.Hardware;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace KeylessEntry.Hardware.CFA835;

internal class Initializer : IHardwareInitializer
{
    private readonly Queue<ICfa835CommandProvider> mCommandQueue = new Queue<ICfa835CommandProvider>();
    
    public const int MAX_CUSTOM_CHARACTER_MAPS = 8;
    public const int CUSTOM_CHARACTER_MAP_LENGTH = 8;
    private readonly List<byte[]> mCustomCharacterMaps;

    private Action<ConditionInfo> mCallback;
    private LcdHardware mLcdHardware;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private const string SplashScreenLine1 = "  Dortatro Level 5  ";
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private const string SplashScreenLine2 = "   Keyless Entry    ";
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private const string SplashScreenLine3 = "                    ";
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private const string SplashScreenLine4 = "...Waiting for OS...";

    public event Action<string> StatusUpdated;

    /// <summary>
    /// A null list means no custom characters; otherwise at most eight maps of exactly eight bytes
    /// each are accepted, so the slot index later stays within 0–7.
    /// </summary>
    public Initializer(List<byte[]> customCharacterMaps)
    {
        if (customCharacterMaps != null)
        {
            if (customCharacterMaps.Count > MAX_CUSTOM_CHARACTER_MAPS)
            {
                throw new ArgumentException($"{customCharacterMaps.Count} custom character map count exceeds max value of {MAX_CUSTOM_CHARACTER_MAPS}");
            }

            if (customCharacterMaps.Any(ccm => ccm.Length != CUSTOM_CHARACTER_MAP_LENGTH))
            {
                throw new ArgumentException($"Incorrect custom character map length, expected {CUSTOM_CHARACTER_MAP_LENGTH}");
            }
        }

        mCustomCharacterMaps = customCharacterMaps ?? new List<byte[]>();
    }

    public void Start(Action<ConditionInfo> callback)
    {
        mCallback = callback;
        string cfa835Port;
        // The port name is fixed per platform; when it is absent the failure condition is reported
        // and no hardware is created, leaving InitializedHardware null.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            cfa835Port = "COM4";
        }
        else
        {
            cfa835Port = "/dev/ttyACM0";
        }

        if (!SerialPort.GetPortNames().Contains(cfa835Port))
        {
            Log.Write($"LCD port {cfa835Port} not found, failing init");
            Log.Write($"Detected ports: {string.Join(", ", SerialPort.GetPortNames())}");
            mCallback?.Invoke(
                new ConditionInfo(
                    ConditionCodes.LCD_DISPLAY_CONVEYOR_INIT_PORT_NOT_FOUND_FAILURE, 
                    ConditionLocations.LCD_DISPLAY_CONVEYOR_INIT_PORT_NOT_FOUND_FAILURE, 
                    null)
            );
            return;
        }

        var hw = new HardwareInterface(cfa835Port);
        mLcdHardware = new LcdHardware(hw, "LCD Screen", 2, 0, false);
        ReloadBootSettings();
    }

    private void ReloadBootSettings()
    {
        mLcdHardware.SendCommandToDevice(new ReloadBootSettingsCommand(OnReloadBootSettingsResponse));
    }

    /// <summary>
    /// Any result other than a response, such as an error or no data, does not fail init here; it
    /// falls back to full setup.
    /// </summary>
    private void OnReloadBootSettingsResponse(CommandResults results)
    {
        if (results == CommandResults.ResponseReceived)
        {
            // testing showed that even 25ms is not enough, use more for safety
            Thread.Sleep(150);
            // Reads 20 characters at the same 0, 1 arguments used when writing the second splash
            // line.
            mLcdHardware.SendCommandToDevice(new ReadTextFromDisplayCommand(0, 1, AbstractCfa835Command.NUM_DISPLAY_COLUMNS, OnReadTextResponse));
        } 
        else
        {
            ExecuteExtendedSetup();
        }
    }

    private void OnReadTextResponse(CommandResults results, byte[] text)
    {
        bool setExtendedStuff = true;

        if (results == CommandResults.ResponseReceived)
        {
            // just parsing by hand because the special character map populates the read rows
            // returning values corresponding to the special characters defined
            var expected = Encoding.Latin1.GetBytes(SplashScreenLine2);

            // Setup is skipped only when the lengths agree and every byte matches: bad then stays
            // true and turns setExtendedStuff off. One differing byte, a length mismatch or a
            // failed read all lead to full setup.
            if (expected.Length == text.Length)
            {
                bool bad = true;
                for (int i = 0; i < expected.Length; i++)
                {
                    if (expected[i] != text[i])
                    {
                        bad = false;
                    }
                }

                setExtendedStuff = !bad;
            }
        }

        if (setExtendedStuff)
        {
            ExecuteExtendedSetup();
        }
        else
        {
            Log.Write("LCD splash screen matched, skipping extended setup");
            CompleteInitializeSuccessfully();
        }
    }

    /// <summary>
    /// The order of these calls is the order the device receives the commands, ending with boot
    /// mode. Calling OnCommandResponse with a success result sends the first queued command; each
    /// later send is triggered by the previous command's reply.
    /// </summary>
    private void ExecuteExtendedSetup()
    {
        Log.Write("Executing extended setup for LCD");
        SilenceBuzzer();

        SetLedsToTestPattern();
        SetInitializingText();
        SetBackLightLevels();

        SetupCustomCharacterDisplayCommands();

        SetupBootMode();

        OnCommandResponse(CommandResults.ResponseReceived);
    }

    public ILcdHardware InitializedHardware { get; private set; }

    private void CompleteInitializeSuccessfully()
    {
        InitializedHardware = mLcdHardware;
        mCallback?.Invoke(new ConditionInfo(ConditionCodes.NoCommunicationError, ConditionLocations.LCD_DISPLAY_CONVEYOR_INIT_PORT_NOT_FOUND_FAILURE, null));
    }

    /// <summary>
    /// Every queued command carries this method as its callback, so only one command is outstanding
    /// at a time.
    /// </summary>
    private void OnCommandResponse(CommandResults result)
    {
        if (result == CommandResults.ResponseReceived)
        {
            if (mCommandQueue.Count > 0)
            {
                var t = mCommandQueue.Dequeue();
                mLcdHardware.SendCommandToDevice(t);
            }
            else
            {
                CompleteInitializeSuccessfully();
            }
        }
        else
        {
            // On any failure the rest of the queue is not sent and the hardware is disposed; an
            // exception from Dispose is only logged, so the failure condition is still reported.
            Log.Write(Log.Type.Error, $"Command response: {result}, LCD Initialize failed.");
            try
            {
                mLcdHardware?.Dispose();
                mLcdHardware = null;
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            mCallback?.Invoke(new ConditionInfo(ConditionCodes.LCD_DISPLAY_CONVEYOR_INIT_FAILURE, ConditionLocations.LCD_DISPLAY_CONVEYOR_INIT_PORT_NOT_FOUND_FAILURE, null)
            );
        }
    }
        
    private void SetupCustomCharacterDisplayCommands()
    {
        // Maps go into slots in list order, the first map into slot 0.
        byte customCharIndex = 0;
        // batch custom character provisioning into one command sequence
        foreach (var customCharMap in mCustomCharacterMaps)
        {
            mCommandQueue.Enqueue(new SetSpecialCharacterCommand(customCharIndex, customCharMap, OnCommandResponse, false));
            customCharIndex++;
        }
    }

    private void SetLedsToTestPattern()
    {
        // Two commands per LED for each of the four status LEDs, the boolean alternating and the
        // last argument 0 or 10.
        mCommandQueue.Enqueue(new SetLedCommand(0, false, 0, OnCommandResponse));
        mCommandQueue.Enqueue(new SetLedCommand(0, true, 0, OnCommandResponse));

        mCommandQueue.Enqueue(new SetLedCommand(1, false, 10, OnCommandResponse));
        mCommandQueue.Enqueue(new SetLedCommand(1, true, 0, OnCommandResponse));

        mCommandQueue.Enqueue(new SetLedCommand(2, false, 0, OnCommandResponse));
        mCommandQueue.Enqueue(new SetLedCommand(2, true, 10, OnCommandResponse));

        mCommandQueue.Enqueue(new SetLedCommand(3, false, 10, OnCommandResponse));
        mCommandQueue.Enqueue(new SetLedCommand(3, true, 10, OnCommandResponse));
    }

    private void SetBackLightLevels()
    {
        mCommandQueue.Enqueue(new SetBackLightCommand(10, 10, OnCommandResponse));
    }

    private void SetInitializingText()
    {
        // Clearing first, then writing all four rows, leaves exactly the splash lines on screen,
        // the second of which OnReadTextResponse compares against.
        mCommandQueue.Enqueue(new ClearDisplayCommand(OnCommandResponse));
        mCommandQueue.Enqueue(new SetDisplayTextCommand(0, 0, Encoding.Latin1.GetBytes(SplashScreenLine1), OnCommandResponse));
        mCommandQueue.Enqueue(new SetDisplayTextCommand(0, 1, Encoding.Latin1.GetBytes(SplashScreenLine2), OnCommandResponse));
        mCommandQueue.Enqueue(new SetDisplayTextCommand(0, 2, Encoding.Latin1.GetBytes(SplashScreenLine3), OnCommandResponse));
        mCommandQueue.Enqueue(new SetDisplayTextCommand(0, 3, Encoding.Latin1.GetBytes(SplashScreenLine4), OnCommandResponse));
    }

    private void SetupBootMode()
    {
        mCommandQueue.Enqueue(new SetBootStateCommand(OnCommandResponse));
    }

    private void SilenceBuzzer()
    {
        mCommandQueue.Enqueue(new SetBuzzerStateCommand(0, OnCommandResponse));
    }
}
