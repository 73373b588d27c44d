/*
 * Runs the battery power system. Connect builds one SMBus multiplexer, one charger device and one
 * battery device, then wraps them as a UPS charger with two batteries and three external chargers
 * with two batteries each. A health poll runs under one lock, started by a timer, an SMBus
 * interrupt or an explicit kick. It re-reads every charger and battery, applies the charge
 * controller's power-off decisions and shows a text report. Once HealthSendUpdatesStart has
 * supplied a sender, it also sends status to the PC. The timer is first started at the end of the
 * first poll, which Connect runs as its last step.
 */
using Common;

using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.Threading.Tasks;

using ToolControlHardware.Batteries;
using ToolControlHardware.Communication;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.BoardHardware;

namespace ToolControlHardware.LockBoardPi.PowerSystem
{
    public class PowerSystemManager
    {
        #region Logging
        const string LOG_PREFIX = "PWR";
        #endregion Logging

        #region Battery Eject
        /// <summary>
        /// Passed into the charge controller's decision. Changing it runs a poll at once, so the
        /// new mode is applied without waiting for the timer.
        /// </summary>
        bool mBatteryEjectMode = false;
        public void UpdateBatteryEjectMode(bool activate)
        {
            DisplayLogHelper.Add(LOG_PREFIX, $"BATTERY EJECT MODE {nameof(activate)}={activate}");
            mBatteryEjectMode = activate;
            // Logs and rethrows anything that escapes the poll's own error handling.
            try
            {
                HealthPollingKick();
            }
            catch (Exception ex)
            {
                DisplayLogHelper.Add(LOG_PREFIX, ex.Message);
                throw;
            }
        }
        #endregion Battery Eject

        #region Hardware Access
        TCA9544 mSmbusSwitch;
        LTC1760 mCharger;
        ATC_Batt_2_04850A mBattery;

        /// <summary>
        /// The four charger wrappers share mCharger, and the eight battery wrappers share mBattery;
        /// only their channel callbacks differ.
        /// </summary>
        LTC1760_Manager[] ChargersExternal;
        LTC1760_Manager ChargerUPS;
        ATC_Batt_Manager[] BatteriesExternal;
        ATC_Batt_Manager[] BatteriesUPS;
        #endregion Hardware Access

        #region Polling
        /// <summary>
        /// Queried after every poll; true shortens the next interval to 500 ms.
        /// </summary>
        readonly Func<bool> mIsHealthUpdatePending;

        const int HEALTH_POLLING_INTERVAL_DEFAULT = 15 * 1000;

        Func<II2cProvider> mGetI2cProvider;

        /// <summary>
        /// Created in InitHealth. It is stopped at the start of each poll and restarted at the end,
        /// so a tick never lands inside a running poll.
        /// </summary>
        Timer mHealthPollingTimer;

        Action<string> mUpdateDisplay;

        Action<HardwareCommands, byte[]> mSendCommand;

        string mFirmwareVersionDisplay;
        /// <summary>
        /// Serializes polls coming from the timer thread, the interrupt callback and explicit
        /// kicks.
        /// </summary>
        readonly object mLockObject = new object();
        #endregion Polling

        #region Charge Controller
        /// <summary>
        /// Returns true when any external charger's power state was written, which makes the poll
        /// re-read all healths before reporting.
        /// </summary>
        bool UpdateChargeController()
        {
            var newChargerDisables = ProcessBatteryStatus.DetermineExternalChargerDisables(
                ChargerUPS.PowerNotGood, BatteriesUPS[0],
                ChargersExternal.Select(c => c.PowerNotGood).ToArray(),
                BatteriesExternal.Cast<IBattery>().ToList(),
                ChargerUPS.AC_Present,
                mBatteryEjectMode
                );

            bool wasChanged = false;
            // Applies the decision to external chargers 1–3; IsChargerDisabled takes 1-based
            // numbers. A charger is written only when its snapshot power-off state differs from
            // the decision and that kind of change is allowed in this pass.
            void setChargers(bool allowEnables, bool allowDisables)
            {

                for (int i = 0; (i < ChargersExternal.Length); i++)
                {
                    var newChargerDisable = newChargerDisables.IsChargerDisabled(i + 1);
                    if (newChargerDisable && !allowDisables) continue;
                    if (!newChargerDisable && !allowEnables) continue;
                    var c = ChargersExternal[i];
                    if (c.ChargerPoweredOff != newChargerDisable)
                    {
                        c.ChargerPoweredOff = !c.ChargerPoweredOff;
                        wasChanged = true;
                    }
                }
            }
            // Handle enables first
            setChargers(true, false);

            // Disables wait for a pass with no enables, so one poll never turns chargers on and
            // off together. Example: if charger 1 should power on and charger 2 off, this poll
            // powers on charger 1 only. Charger 2 goes off on a later poll if the decision still
            // asks for it.
            if (!wasChanged)
            {
                // Handle disables
                setChargers(false, true);
            }

            // Make sure the inhibit flag isn't set
            ChargerUPS.ChargingInhibit = false;
            // Each setter writes only when the snapshot shows inhibit set, so in the normal case
            // this causes no writes.
            foreach (var c in ChargersExternal)
            {
                c.ChargingInhibit = false;
            }


            return wasChanged;
        }
        #endregion Charge Controller

        #region Initiaize
        /// <summary>
        /// Prepares the display and timer state only; no device is touched until Connect.
        /// </summary>
        public PowerSystemManager(Action<string> updateDisplay, Action<Action<bool>> addSmbInterruptCallback, Func<bool> isHealthUpdatePending, Func<II2cProvider> getI2cOpsProvider)
        {
            mGetI2cProvider = getI2cOpsProvider;
            InitHealth(updateDisplay);

            addSmbInterruptCallback(OnSmbInterrupt);

            mIsHealthUpdatePending = isHealthUpdatePending;
        }

        /// <summary>
        /// Stops and releases the timer first. Each device is then disposed once and its field
        /// cleared, so a second Dispose skips it.
        /// </summary>
        public void Dispose()
        {
            DisposeHealth();

            if (mBattery != null)
            {
                mBattery.Dispose();
                mBattery = null;
            }
            if (mCharger != null)
            {
                mCharger.Dispose();
                mCharger = null;
            }
            if (mSmbusSwitch != null)
            {
                mSmbusSwitch.Dispose();
                mSmbusSwitch = null;
            }
        }

        /// <summary>
        /// Steps run in order: multiplexer, charger, battery, wrappers, then a first poll.
        /// currentTask names the step, so a failure message ends with it, for example "...
        /// (CHARGERS)". The rethrown exception carries only the original message.
        /// </summary>
        public async Task Connect(Action<bool> smbusSwitchResetPinAction)
        {
            string currentTask = string.Empty;
            try
            {
                currentTask = "SMBUS SWITCH";
                // If mGetI2cProvider is null, null is passed as the provider here and for the
                // other two devices.
                mSmbusSwitch = new TCA9544(0x70, smbusSwitchResetPinAction, mGetI2cProvider?.Invoke());
                await mSmbusSwitch.Connect();

                currentTask = "CHARGERS";
                const byte CHARGER_CHANNEL_UPS = 0;
                const byte CHARGER_CHANNEL_FIRST = 1;

                mCharger = new LTC1760(mGetI2cProvider?.Invoke());

                await mCharger.Connect();

                // The UPS charger is on multiplexer channel 0, and external chargers 1–3 are on
                // channels 1 to 3.
                ChargerUPS = new LTC1760_Manager(mCharger, () => mSmbusSwitch.Switch(CHARGER_CHANNEL_UPS), "ChargerUPS");

                ChargersExternal = new LTC1760_Manager[] {
                    new LTC1760_Manager(mCharger, ()=>mSmbusSwitch.Switch(CHARGER_CHANNEL_FIRST + 0), "Charger01"),
                    new LTC1760_Manager(mCharger, ()=>mSmbusSwitch.Switch(CHARGER_CHANNEL_FIRST + 1), "Charger02"),
                    new LTC1760_Manager(mCharger,()=>mSmbusSwitch.Switch(CHARGER_CHANNEL_FIRST + 2), "Charger03")
                };

                // Battery object
                currentTask = "BATTERIES";
                mBattery = new ATC_Batt_2_04850A(0x0B, mGetI2cProvider?.Invoke());
                await mBattery.Connect();

                // A battery wrapper selects its slot on its charger, and SelectBatteryChannel
                // first runs that charger's multiplexer callback. So every battery access switches
                // the multiplexer and then the battery channel. External battery k (1–6) sits on
                // ChargersExternal[(k-1)/2], slot (k-1)%2+1.
                BatteriesUPS = new ATC_Batt_Manager[] {
                    new ATC_Batt_Manager(mBattery, ()=> ChargerUPS.SelectBatteryChannel(1), PeripheralIds.BatteryUPS01),
                    new ATC_Batt_Manager(mBattery, ()=> ChargerUPS.SelectBatteryChannel(2), PeripheralIds.BatteryUPS02)
                };

                BatteriesExternal = new ATC_Batt_Manager[]{
                    new ATC_Batt_Manager(mBattery, ()=>ChargersExternal[0].SelectBatteryChannel(1), PeripheralIds.Battery01),
                    new ATC_Batt_Manager(mBattery, ()=>ChargersExternal[0].SelectBatteryChannel(2), PeripheralIds.Battery02),
                    new ATC_Batt_Manager(mBattery,()=> ChargersExternal[1].SelectBatteryChannel(1), PeripheralIds.Battery03),
                    new ATC_Batt_Manager(mBattery,()=> ChargersExternal[1].SelectBatteryChannel(2), PeripheralIds.Battery04),
                    new ATC_Batt_Manager(mBattery,()=> ChargersExternal[2].SelectBatteryChannel(1), PeripheralIds.Battery05),
                    new ATC_Batt_Manager(mBattery,()=> ChargersExternal[2].SelectBatteryChannel(2), PeripheralIds.Battery06),
                };

                currentTask = "HEALTH POLLING";
                HealthPollingKick();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + $" ({currentTask})");
            }
        }

        /// <summary>
        /// Polls only on the active edge; the inactive edge is ignored.
        /// </summary>
        void OnSmbInterrupt(bool isActive)
        {
            if(isActive)
            {
                HealthPollingKick();
            }
        }
        #endregion Initialize

        #region Config
        /// <summary>
        /// 0 selects the UPS charger and 1–3 an external one; any other number fails on the array
        /// index.
        /// </summary>
        public int ChargerRead(int chargerNum, byte command)
        {
            LTC1760_Manager charger;
            if(chargerNum==0)
            {
                charger = ChargerUPS;
            }
            else
            {
                charger = ChargersExternal[chargerNum - 1];
            }
            return charger.ReadWord(command);
        }
        public int BatteryRead(int chargerNum, int batterySlot, byte command)
        {
            ATC_Batt_Manager battery;
            if (chargerNum == 0)
            {
                battery = BatteriesUPS[batterySlot - 1];
            }
            else
            {
                // Example: charger 3, slot 2 gives (3-1)*2 + 2 - 1 = 5, which is Battery06. For
                // the UPS charger, slot 1 or 2 maps to BatteriesUPS[0] or [1].
                var batteryIndex = ((chargerNum - 1) * 2) + batterySlot - 1;
                battery = BatteriesExternal[batteryIndex];
            }
            return battery.ReadWord(command);
        }

        #endregion Config

        #region Health Polling
        void InitHealth(Action<string> updateDisplay)
        {
            try
            {
                // Picks which firmware constant to show by OS. If formatting fails, both values
                // are shown after an ERR prefix.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    mFirmwareVersionDisplay = FirmwareConsts.LockBoardPiLinuxVersion.ToString("X");
                }
                else
                {
                    mFirmwareVersionDisplay = FirmwareConsts.LockBoardPiVersion.ToString("X");
                }
            }
            catch
            {
                mFirmwareVersionDisplay = $"ERR: {FirmwareConsts.LockBoardPiVersion:X}/{FirmwareConsts.LockBoardPiLinuxVersion:X}";
            }

            mUpdateDisplay = updateDisplay;
            mUpdateDisplay("POWER SYSTEM - INITIALIZING... " + mFirmwareVersionDisplay);

            // Not started here; the first poll starts it.
            mHealthPollingTimer = new Timer()
            {
                Interval = HEALTH_POLLING_INTERVAL_DEFAULT
            };
            mHealthPollingTimer.Elapsed += OnHealthPollingTimer_Elapsed;
        }

        public void HealthPollingKick()
        {
            // Runs a poll synchronously on the caller's thread with null sender and args, waiting
            // on the lock if a poll is already running.
            OnHealthPollingTimer_Elapsed(null, null);
        }

        void DisposeHealth()
        {
            if (mHealthPollingTimer != null)
            {
                mHealthPollingTimer.Stop();
                mHealthPollingTimer.Elapsed -= OnHealthPollingTimer_Elapsed;
                mHealthPollingTimer.Dispose();
                mHealthPollingTimer = null;
            }
        }

        /// <summary>
        /// Reports begin with the poll run immediately here.
        /// </summary>
        public void HealthSendUpdatesStart(Action<HardwareCommands, byte[]> sendCommand)
        {
            mSendCommand = sendCommand;

            HealthPollingKick();
            DisplayLogHelper.Add(LOG_PREFIX, nameof(HealthSendUpdatesStart));
        }

        /// <summary>
        /// Before Connect the charger fields are null. The display pass reports them as not
        /// initialized, but UpdateChargeController throws. The poll then logs "Health Update
        /// Failed" and still restarts the timer.
        /// </summary>
        void OnHealthPollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (mLockObject)
            {


                // Stopped first so the timer cannot fire during this poll. It is restarted below
                // even when the update throws.
                mHealthPollingTimer.Stop();
                try
                {
                    UpdateAndDisplayHealths();
                    // If the controller changed a charger, a second read pass runs so that the
                    // display and report show the new power state rather than the old snapshot.
                    bool needsRefresh = UpdateChargeController();
                    if (needsRefresh)
                    {
                        UpdateAndDisplayHealths();
                    }
                    ReportHealths();
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the timer still restarts, so polling continues.
                    DisplayLogHelper.Add(LOG_PREFIX, $"Health Update Failed: {ex.Message}");
                }

                // Retries after 500 ms while the callback reports an update pending; otherwise the
                // interval returns to 15 000 ms.
                if (mIsHealthUpdatePending())
                {
                    mHealthPollingTimer.Interval = 500;
                    DisplayLogHelper.Add(LOG_PREFIX, $"Health update still pending after refresh. Rerun in 500ms.");
                }
                else
                {
                    mHealthPollingTimer.Interval = HEALTH_POLLING_INTERVAL_DEFAULT;
                }
                mHealthPollingTimer.Start();
            }
        }

        public void HealthSendUpdatesStop()
        {
            // Later polls still refresh the display and drive the chargers, but ReportHealths
            // returns immediately.
            mSendCommand = null;
            DisplayLogHelper.Add(LOG_PREFIX, nameof(HealthSendUpdatesStop));
        }

        /// <summary>
        /// In each group the charger is read before its batteries, so battery presence comes from
        /// the charger state just read. An absent battery has its Health cleared.
        /// </summary>
        void UpdateAndDisplayHealths()
        {

            StringBuilder display = new StringBuilder();
            display.AppendLine($"POWER SYSTEM UPDATED: {DateTime.Now:MM/dd/yyyy hh:mm:ss.fff tt} {mFirmwareVersionDisplay}");
            display.AppendLine();

            display.Append(DoForAll(
                (charger) => { charger.UpdateHealth(); return charger.LogInfo(); },
                (isPresent, battery) => { if (isPresent) { battery.UpdateHealth(); return $"   {battery.Health.LogInfo()}"; } battery.Health.Clear(); return $"   {battery.Peripheral}: NOT PRESENT"; }));

            mUpdateDisplay(display.ToString());
        }

        void ReportHealths()
        {
            // Null before HealthSendUpdatesStart and after HealthSendUpdatesStop.
            if (mSendCommand == null) return;

            // chargerAction is null here, so no charger is re-read. Presence comes from the
            // snapshot of the last UpdateAndDisplayHealths, and only present batteries are sent.
            DoForAll(null, (isPresent, battery) => { if (isPresent) { battery.SendToPC(mSendCommand); } return null; });

            // Low word: one presence bit and one powered-by-battery bit per slot, for the three
            // external chargers and for the UPS charger (the names containing L).
            var batteryStatusLowFlags = (BatteryControlStatusFlags.BatteryControlStatusLowFlags)(
                  (ChargersExternal[0].IsBatteryPresent(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.Bat1_1Status : 0)
                | (ChargersExternal[0].IsBatteryPresent(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.Bat1_2Status : 0)
                | (ChargersExternal[1].IsBatteryPresent(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.Bat2_1Status : 0)
                | (ChargersExternal[1].IsBatteryPresent(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.Bat2_2Status : 0)
                | (ChargersExternal[2].IsBatteryPresent(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.Bat3_1Status : 0)
                | (ChargersExternal[2].IsBatteryPresent(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.Bat3_2Status : 0)
                | (ChargerUPS.IsBatteryPresent(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatL_1Status : 0)
                | (ChargerUPS.IsBatteryPresent(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatL_2Status : 0)

                | (ChargersExternal[0].IsPoweredByBattery(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatBySealed1_1BatPower : 0)
                | (ChargersExternal[0].IsPoweredByBattery(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatBySealed1_2BatPower : 0)
                | (ChargersExternal[1].IsPoweredByBattery(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatBySealed2_1BatPower : 0)
                | (ChargersExternal[1].IsPoweredByBattery(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatBySealed2_2BatPower : 0)
                | (ChargersExternal[2].IsPoweredByBattery(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatBySealed3_1BatPower : 0)
                | (ChargersExternal[2].IsPoweredByBattery(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatBySealed3_2BatPower : 0)
                | (ChargerUPS.IsPoweredByBattery(1) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatLBySealed_1BatPower : 0)
                | (ChargerUPS.IsPoweredByBattery(2) ? BatteryControlStatusFlags.BatteryControlStatusLowFlags.BatLBySealed_2BatPower : 0)

                );

            // High word: a charging bit per slot, AC presence from the UPS charger, power-off per
            // external charger, and power-not-good. An external charger's power-not-good is
            // reported only while that charger is not powered off.
            var batteryStatusHighFlags = (BatteryControlStatusFlags.BatteryControlStatusHighFlags)(
                0
                | (ChargersExternal[0].IsBatteryCharging(1) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatCharge1_1 : 0)
                | (ChargersExternal[0].IsBatteryCharging(2) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatCharge1_2 : 0)
                | (ChargersExternal[1].IsBatteryCharging(1) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatCharge2_1 : 0)
                | (ChargersExternal[1].IsBatteryCharging(2) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatCharge2_2 : 0)
                | (ChargersExternal[2].IsBatteryCharging(1) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatCharge3_1 : 0)
                | (ChargersExternal[2].IsBatteryCharging(2) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatCharge3_2 : 0)
                | (ChargerUPS.IsBatteryCharging(1) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatChargeL_1 : 0)
                | (ChargerUPS.IsBatteryCharging(2) ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatChargeL_2 : 0)

                | (ChargerUPS.AC_Present ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatChargerPow : 0)

                | (ChargersExternal[0].ChargerPoweredOff ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatChargerStop_1 : 0)
                | (ChargersExternal[1].ChargerPoweredOff ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatChargerStop_2 : 0)
                | (ChargersExternal[2].ChargerPoweredOff ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatChargerStop_3 : 0)
                | (ChargerUPS.PowerNotGood ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatPowNGoodL : 0)
                | (ChargersExternal[0].PowerNotGood && !ChargersExternal[0].ChargerPoweredOff ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatPowNGood1 : 0)
                | (ChargersExternal[1].PowerNotGood && !ChargersExternal[1].ChargerPoweredOff ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatPowNGood2 : 0)
                | (ChargersExternal[2].PowerNotGood && !ChargersExternal[2].ChargerPoweredOff ? BatteryControlStatusFlags.BatteryControlStatusHighFlags.BatPowNGood3 : 0)
                );

            // Seven bytes: 0x20, 0x20, low word GetByte(0) and GetByte(1), 0x21, high word
            // GetByte(0) and GetByte(1).
            mSendCommand?.Invoke(HardwareCommands.BatteryControlStatusResponse, new byte[]{
                                0x20, 0x20,
                                ((int)batteryStatusLowFlags).GetByte(0),((int)batteryStatusLowFlags).GetByte(1),
                                0x21,
                                ((int)batteryStatusHighFlags).GetByte(0),((int)batteryStatusHighFlags).GetByte(1)

                            });
        }
        #endregion Health Polling

        #region Health Document Generator
        /// <summary>
        /// Runs the actions on the UPS group, then on the three external groups, and joins the
        /// returned text. Before Connect the null-conditional calls pass null, which DoForOne
        /// reports instead of throwing.
        /// </summary>
        string DoForAll(Func<LTC1760_Manager, string> chargerAction, Func<bool, ATC_Batt_Manager, string> batteryAction)
        {
            var report = new StringBuilder();

            // Chargers and Batteries are assigned 0,0,1,1,2,2
            report.AppendLine(DoForOne(ChargerUPS, BatteriesUPS, chargerAction, batteryAction));

            // External charger k (0–2) gets batteries 2k and 2k+1.
            report.AppendLine(DoForOne(ChargersExternal?[0], BatteriesExternal?.Skip(0).Take(2).ToArray(), chargerAction, batteryAction));
            report.AppendLine(DoForOne(ChargersExternal?[1], BatteriesExternal?.Skip(2).Take(2).ToArray(), chargerAction, batteryAction));
            report.AppendLine(DoForOne(ChargersExternal?[2], BatteriesExternal?.Skip(4).Take(2).ToArray(), chargerAction, batteryAction));

            return report.ToString();
        }

        string DoForOne(LTC1760_Manager charger, ATC_Batt_Manager[] batteries, Func<LTC1760_Manager, string> chargerAction, Func<bool, ATC_Batt_Manager, string> batteryAction)
        {
            if (charger == null) return "CHARGER NOT INITIALIZED";
            // Reports uninitialized parts as text, so a poll before Connect still produces a
            // display.
            if (batteries == null || (batteries.Count() == 0) || (batteries.Any(b => b == null))) return "BATTERIES NOT INITIALIZED";

            var sb = new StringBuilder();
            try
            {
                // A null action appends an empty line. Battery i uses charger slot i+1.
                sb.AppendLine(chargerAction?.Invoke(charger));
                for (int i = 0; i < batteries.Count(); i++)
                {
                    bool isBatteryPresent = charger.IsBatteryPresent(i + 1);
                    sb.AppendLine(batteryAction?.Invoke(isBatteryPresent, batteries[i]));
                }
            }
            catch (Exception ex)
            {
                // An exception ends this group only; its message goes into the text and the other
                // groups still run. ReportHealths discards this text, so an error there is not
                // logged.
                sb.AppendLine(ex.Message);
            }
            return sb.ToString();
        }
        #endregion Health Document Generator


    }
}
