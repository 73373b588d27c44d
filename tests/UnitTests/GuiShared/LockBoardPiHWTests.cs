/*
 * Drives LockBoardPiHW over an in-memory command pair: the test writes raw commands and
 * ResponseCmd payloads on the board's side and checks what the PC side sends and the events it
 * raises. Every command that reaches the board side is queued, so the test thread can wait for
 * each one in turn. The tests cover commands sent one at a time with each answer routed to its
 * sender, a resend followed by a timeout, unsolicited lock reports, and battery records that
 * become display values. xUnit builds a new instance for each test, so every test gets a fresh
 * pair and PC side, which is disposed afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.LockBoard_PI;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;
using Xunit;
using HighFlags = ToolControlHardware.Communication.Commands.BatteryControlStatusFlags.BatteryControlStatusHighFlags;

namespace UnitTests.GuiShared
{
    // The PC side of the lock board as the keyless-entry Initializer wires it: LockBoardPiHW on the
    // left side of a CommandExchangePair. The test plays the board on the right side.
    public class LockBoardPiHWTests : IDisposable
    {
        /// <summary>
        /// Caps every wait in these tests, so a missing message fails the test instead of hanging
        /// it.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        readonly CommandExchangePair mPair = new CommandExchangePair();
        readonly LockBoardPiHW mPcSide;
        readonly BlockingCollection<HardwareCommands> mAtBoard = new BlockingCollection<HardwareCommands>();

        public LockBoardPiHWTests()
        {
            // Only the command is queued and the payload is dropped. The blocking collection lets
            // NextAtBoard wait for a message sent from another thread.
            mPair.RightSide.MessageReceived += (command, payload) => mAtBoard.Add(command);
            mPcSide = new LockBoardPiHW(mPair.LeftSide, BatteryControlConfig.ReadBatteryStatusViaFirearm);
        }

        /// <summary>
        /// Only the PC side is disposed; the pair itself is not.
        /// </summary>
        public void Dispose() => mPcSide.Dispose();

        HardwareCommands NextAtBoard()
        {
            // TryTake returns false after the timeout, so a command that never arrives fails the
            // assert rather than blocking.
            Assert.True(mAtBoard.TryTake(out var command, Timeout));
            return command;
        }

        void BoardSends(HardwareCommands command, params byte[] payload) => mPair.RightSide.CommandSend(command, payload);

        /// <summary>
        /// Builds the ResponseCmd payload as a 0 byte, then the code, then any data. For example,
        /// Success with 0 gives { 0, (byte)Success, 0 }.
        /// </summary>
        void BoardAnswers(HardwareResponseCodes code, params byte[] data) =>
            BoardSends(HardwareCommands.ResponseCmd, new byte[] { 0, (byte)code }.Concat(data).ToArray());

        [Fact]
        public void EachAnswerGoesToTheCommandItAnswersAndTheNextCommandWaitsForIt()
        {
            var lockState = new TaskCompletionSource<(CommandResults, bool)>();
            var unlock = new TaskCompletionSource<CommandResults>();
            // Both commands are queued back to back. The lock-state callback ignores its third
            // argument and keeps only the result and the lock flag.
            mPcSide.SendCommandToDevice(new GetLockStateCommand((result, isLocked, _) => lockState.SetResult((result, isLocked))) { TimeoutMillisecs = 5000 });
            mPcSide.SendCommandToDevice(new MoveBoxLockCommand(false, unlock.SetResult));

            Assert.Equal(HardwareCommands.QUERY_LOCK_STATE_COMMAND, NextAtBoard());
            Assert.Empty(mAtBoard); // the unlock waits for that answer
            BoardAnswers(HardwareResponseCodes.Success, 0); // 0: locked
            Assert.True(lockState.Task.Wait(Timeout));
            Assert.Equal((CommandResults.Success, true), lockState.Task.Result);

            Assert.Equal(HardwareCommands.SET_BOX_LOCK_COMMAND, NextAtBoard());
            // An UnlockFailed answer reaches the unlock command's callback as
            // CommandResults.Error, not as a separate code.
            BoardAnswers(HardwareResponseCodes.UnlockFailed);
            Assert.True(unlock.Task.Wait(Timeout));
            Assert.Equal(CommandResults.Error, unlock.Task.Result);
        }

        [Fact]
        public void CommandTheBoardNeverAnswersIsSentOnceMoreThenReportsTimeout()
        {
            var result = new TaskCompletionSource<CommandResults>();
            // The constructor gets no callback, so the result arrives through ResultsCallback set
            // in the initializer. The 100 ms timeout keeps the resend and the final timeout quick.
            mPcSide.SendCommandToDevice(new GetLockStateCommand(null) { TimeoutMillisecs = 100, ResultsCallback = result.SetResult });

            Assert.True(result.Task.Wait(Timeout));
            Assert.Equal(CommandResults.Timeout, result.Task.Result);
            // A count of 2 means the first send plus exactly one resend, with no third attempt.
            Assert.Equal(2, mAtBoard.Count);
        }

        [Fact]
        public void LockMovedByKeyReachesTheLockStatusProviderAsAnUnexpectedChange()
        {
            var changes = new List<bool>();
            mPcSide.LockStatusProvider.UnexpectedIsLockedStatusChange += changes.Add;

            // The assertion that follows does not wait, so the test relies on each report reaching
            // the event before BoardSends returns.
            BoardSends(HardwareCommands.REPORT_ERROR_STATE_STATUS, (byte)ReportErrorStateErrors.LockIsUnlocked);
            BoardSends(HardwareCommands.REPORT_ERROR_STATE_STATUS, (byte)ReportErrorStateErrors.LockIsLocked);

            Assert.Equal(new[] { false, true }, changes);
            // The flag stays true even though the later report says locked.
            Assert.True(mPcSide.LockStatusProvider.WasUnlockedAtStartupSticky);
        }

        // Battery reports: a peripheral id, then per record a health code and a 16-bit value, low
        // byte first.
        static byte[] Health(PeripheralIds peripheral, params (PeripheralHealthCodes code, int value)[] records) =>
            new[] { (byte)peripheral }.Concat(records.SelectMany(r => new[] { (byte)r.code, (byte)r.value, (byte)(r.value >> 8) })).ToArray();

        // The battery control board's report, as 008's power system manager sends it.
        // Peripheral status bits: six external slots, then the two UPS slots of the keyless-entry config.
        const int UpsBattery1Present = 1 << 6;

        /// <summary>
        /// Sends two records. The first is the peripheral status with only bit 6 set: 64, sent as
        /// bytes 0x40, 0x00. The second carries the flags as a 16-bit value.
        /// </summary>
        void BoardSendsControlStatus(HighFlags flags) => BoardSends(HardwareCommands.BatteryControlStatusResponse,
            Health(PeripheralIds.BatteryControl, (PeripheralHealthCodes.PeripheralStatus, UpsBattery1Present), (PeripheralHealthCodes.BatteryControlStatus, (int)flags)));

        [Fact]
        public void BatteryReportsBecomeBatteryDisplayValuesOnTheControlBoardsReport()
        {
            var updates = new List<BatteryControlStatus>();
            mPcSide.BatteryStatusProvider.BatteryStatusUpdated += updates.Add;

            // 298.1 K, 4250 of 5000, made 2022-01-01, running number 42.
            BoardSends(HardwareCommands.BatteryControlStatusResponse, Health(PeripheralIds.UpsBattery1,
                (PeripheralHealthCodes.Temperature, 2981), (PeripheralHealthCodes.ChargeLevel, 4250), (PeripheralHealthCodes.ChargeCapacity, 5000),
                (PeripheralHealthCodes.ManufactureDate, (42 << 9) | (1 << 5) | 1), (PeripheralHealthCodes.SerialNumber, 42)));
            // A battery record on its own raises no update; it is only stored until the control
            // board's report arrives.
            Assert.Empty(updates);

            BoardSendsControlStatus(HighFlags.BatteryChargingUPS01 | HighFlags.AC_PowerPresent);
            var status = Assert.Single(updates);
            Assert.True(status.AC_Present);
            Assert.Equal(BatteryState.Charging, status.UPS_Battery.BatteryState);
            // The charge percentage is 4250 / 5000 = 0.85, which gives 85.
            Assert.Equal(85, status.UPS_Battery.ChargePercentage);
            // 2981 is in tenths of a kelvin. 298.1 K is 24.95 °C, and 24.95 × 1.8 + 32 ≈ 76.9 °F,
            // checked to one decimal place.
            Assert.Equal(76.9, status.UPS_Battery.TemperatureDegF, 1);
            // The date packs 42 from bit 9 up, month 1 in bits 5 to 8 and day 1 in the low bits:
            // 42×512 + 32 + 1 = 21537. Adding 42 to 1980 gives 2022.
            Assert.Equal(new DateTime(2022, 1, 1), status.UPS_Battery.ManufacturingDate);
            Assert.Equal("20220101xx00042", status.UPS_Battery.SerialNumber);
        }

        // The keyless-entry cabinet's two UPS batteries reach the battery screen and the LCD.
        [Fact]
        public void BothUpsBatteriesOfTheKeylessEntryConfigShowInTheUserDisplay()
        {
            var updates = new List<BatteryControlStatus>();
            mPcSide.BatteryStatusProvider.BatteryStatusUpdated += updates.Add;

            BoardSendsControlStatus(HighFlags.BatteryChargingUPS01 | HighFlags.AC_PowerPresent);

            // Both UPS slots, 1 and 2, are marked for the user display, although the status record
            // sets the present bit only for UPS battery 1.
            Assert.Equal(new[] { 1, 2 }, Assert.Single(updates).BatteryStatuses.Where(b => b.UpsSlot && b.ShowInUserDisplay).Select(b => b.Slot));
        }

        [Fact]
        public void PowerFaultShowsOnlyOnTheFourthReportInARow()
        {
            var updates = new List<BatteryControlStatus>();
            mPcSide.BatteryStatusProvider.BatteryStatusUpdated += updates.Add;

            // The same PowerNotGoodUPS report is sent four times. The fault is held back for the
            // first three reports, which stay Charging with empty text.
            for (var i = 0; i < 4; i++)
            {
                BoardSendsControlStatus(HighFlags.BatteryChargingUPS01 | HighFlags.PowerNotGoodUPS);
            }

            Assert.Equal(new[] { BatteryState.Charging, BatteryState.Charging, BatteryState.Charging, BatteryState.PowerFault },
                updates.Select(s => s.UPS_Battery.BatteryState));
            Assert.Equal(new[] { "", "", "", "PNG ERR: U" }, updates.Select(s => s.PowerNotGoodText));
        }
    }
}
