/*
 * LCD and keypad device driver built on a generic command executor. Shutdown chains a fixed series
 * of backlight and LED commands: each command's completion callback dequeues and sends the next
 * one, so only one command is outstanding at a time. Incoming device messages are split here.
 * Keypad reports become ButtonPressedEvent calls, and every other message goes to ProcessResponse
 * so the pending command can complete.
 */
using Avalonia;
using Common;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlSystem.Enums;
using System;
using System.Collections.Generic;
using System.Text;

namespace KeylessEntry.Hardware.CFA835
{
    internal class LcdHardware : AbstractCommandExecutor<CFA835Commands>, ILcdHardware
    {
        public LcdHardware(
            IHwCommInterface<CFA835Commands> hardwareInterface, 
            string deviceName = "LCD Screen", 
            int commandRetryAttempts = 2, 
            int deviceId = 0,
            bool suppressQueuedLogs = false) 
            : base(hardwareInterface, deviceName, commandRetryAttempts, deviceId, suppressQueuedLogs)
        {
        }

        // C# and the LCD have completely different character sets 
        public Encoding ByteEncoding { get; } = new CFA835Encoding();

        /// <summary>
        /// The callback receives Ok once every queued command has reported Ok. It receives
        /// DeviceOff as soon as any command fails, and the remaining commands are then never sent.
        /// </summary>
        public void Shutdown(Action<ConditionCodes> callback)
        {
            // The queue is captured by the local function ProcessShutdown, and that function is
            // the completion callback for every command.
            var shutdownQueue = new Queue<IGenericCommandProvider<CFA835Commands>>();

            // Shutdown Screen

            shutdownQueue.Enqueue(new SetBackLightCommand(0, 0, (_) => ProcessShutdown(_)));
    
            // Turn the LEDs off, except the red LED 3
            
            shutdownQueue.Enqueue(new SetLedCommand(0, true, 0, (_) => ProcessShutdown(_)));        
            // Each LED has a red and a non-red channel, and each channel is set separately. For
            // LEDs 0 to 2 both channels go to zero.
            shutdownQueue.Enqueue(new SetLedCommand(0, false, 0, (_) => ProcessShutdown(_)));  
                                                                                                
            shutdownQueue.Enqueue(new SetLedCommand(1, true, 0, (_) => ProcessShutdown(_)));        
            shutdownQueue.Enqueue(new SetLedCommand(1 ,false, 0, (_) => ProcessShutdown(_)));   
                                                                                                
            shutdownQueue.Enqueue(new SetLedCommand(2, true, 0, (_) => ProcessShutdown(_)));        
            shutdownQueue.Enqueue(new SetLedCommand(2, false, 0, (_) => ProcessShutdown(_)));   
                                                                                                
            // LED 3's red channel is left at intensity 10 and its other channel is turned off.
            shutdownQueue.Enqueue(new SetLedCommand(3, true, 10, (_) => ProcessShutdown(_)));        
            shutdownQueue.Enqueue(new SetLedCommand(3, false, 0, (_) => ProcessShutdown(_)));   

            // Send the first command to the device to kick things off, 
            // the rest will just continue
            ProcessShutdown(CommandResults.Ok);

            // The local function is declared after its first call, which C# allows. The initial
            // call passes Ok only to send the first command.
            void ProcessShutdown(CommandResults result)
            {
                if (result == CommandResults.Ok)
                {
                    // More commands, fire them off
                    if (shutdownQueue.Count > 0)
                    {
                        var packet = shutdownQueue.Dequeue();

                        SendCommandToDevice(packet);
                    }
                    else
                    {
                        callback?.Invoke(ConditionCodes.Ok);
                    }
                }
                else
                {
                    callback?.Invoke(ConditionCodes.DeviceOff);
                }
            }
        }

        /// <summary>
        /// Keypad reports arrive unsolicited, so they are kept away from ProcessResponse, which
        /// handles replies to commands.
        /// </summary>
        protected override void OnHardwareInterfaceMessageReceivedEvent(CFA835Commands command, byte[] payload)
        {
            if (command == CFA835Commands.KeypadReport)
            {
                HandleKeyPadReportPacket(payload);
            }
            else
            {
                ProcessResponse(payload, false);
            }
        }

        private void HandleKeyPadReportPacket(byte[] payload)
        {
            // Only five-byte reports are decoded, and any other length is logged and dropped.
            if (payload.Length != 5)
            {
                Log.Write(Log.Type.Warning, $"Expected KeypadReport payload length to be 5, was {payload.Length} instead");
            }
            else
            {
                KeyPadReportData keypadEvent = (KeyPadReportData)payload[2];

                // Values below KeyReleased are treated as key presses. Releases and higher values
                // raise no event.
                if (keypadEvent < KeyPadReportData.KeyReleased)
                {
                    EmbeddedDisplayButtons button;

                    switch (keypadEvent)
                    {
                        case KeyPadReportData.UpPressed:
                            button = EmbeddedDisplayButtons.Up;
                            break;
                        case KeyPadReportData.DownPressed:
                            button = EmbeddedDisplayButtons.Down;
                            break;
                        case KeyPadReportData.LeftPressed:
                            button = EmbeddedDisplayButtons.Left;
                            break;
                        case KeyPadReportData.RightPressed:
                            button = EmbeddedDisplayButtons.Right;
                            break;
                        case KeyPadReportData.EnterPressed:
                            button = EmbeddedDisplayButtons.Enter;
                            break;
                        case KeyPadReportData.ExitPressed:
                        // Any press value not matched above, as well as ExitPressed, is reported
                        // as Esc.
                        default:
                            button = EmbeddedDisplayButtons.Esc;
                            break;
                    }
                    ButtonPressedEvent?.Invoke(button);
                    Log.Write(keypadEvent);
                }
            }
        }

        public event Action<EmbeddedDisplayButtons> ButtonPressedEvent;
    }
}
