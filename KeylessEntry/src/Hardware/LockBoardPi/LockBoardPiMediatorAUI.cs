/*
 * Adapts the shared lock board mediator to a Linux board. It supplies the command link passed in,
 * runs dispatched actions on the Avalonia UI thread, and implements GPIO, SPI and I2C access with
 * the System.Device libraries. The ethernet switch, illumination and cameras are bypassed, and
 * power-kill GPIO is not handled here. ChangeGpio, ReadGpioPin and CreateInterruptHandler all use
 * the pin opened by InitGpioPin for the same definition.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using ToolControlHardware;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi;
using ToolControlHardware.LockBoardPi.BoardHardware;
using ToolControlHardware.LockBoardPi.EthernetSwitch;
using ToolControlHardware.LockBoardPi.Mediator;
using ToolControlHardware.LockBoardPi.PC_Communication;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Common;
using FirmwareConsts = ToolControlHardware.FirmwareConsts;
using System.Device.Gpio;
using System.Device.Spi;

namespace KeylessEntry.Hardware.LockBoardPi;

internal class LockBoardPiMediatorAUI : Mediator
{
    private ICommandExchanger? mCommandInterface;

    public LockBoardPiMediatorAUI(ICommandExchanger? cmdInterface)
    {
        // Stored before Initialize runs, so CommunicationHardwareLayerGetter can return it during
        // initialization.
        mCommandInterface = cmdInterface;
        DisplayLogHelper.EnableDisplayLog = false;
        Initialize();
    }

    protected override bool BypassEnetSwitch => true;
    protected override bool BypassIllumination => true;
    protected override bool BypassCameras => true;
    protected override bool ResponsibleForGpioToKillPower => false;
    protected override ICommandExchanger? CommunicationHardwareLayerGetter()
    {
        return mCommandInterface;
    }

    protected override void DispatcherInvoke(bool isHighPriority, Action theAction)
    {
        // Invoke blocks until the action has run on the UI thread; high priority maps to the
        // highest dispatcher priority.
        Dispatcher.UIThread.Invoke(theAction, isHighPriority ? DispatcherPriority.MaxValue : DispatcherPriority.Normal);
    }

    public override void Dispose()
    {
        mCommandInterface?.Dispose();
        mCommandInterface = null;
        base.Dispose();
    }

    protected override ushort BootloaderVersionId => FirmwareConsts.KeylessEntryPiVersion;
    protected override ICommandHandler CreateSoftwareUpdateHandler() => null;
    #region GpioInterface

    private GpioController mGpio;
    /// <summary>
    /// Indexed by the GPIO_Definition value, which is also the logical pin number opened; a slot
    /// stays null until InitGpioPin fills it.
    /// </summary>
    private GpioPin[] mPins = new GpioPin[28];

    protected override void ChangeGpio(GPIO_Definition pin, bool newState)
    {
        mPins[(int)pin].Write(newState? PinValue.High: PinValue.Low);
    }

    protected override void GpioControllerInit()
    {
        mGpio = new GpioController(); // logical numbering is the default
    }

    protected override void GpioControllerDispose()
    {
        if (mGpio != null)
        {
            // Closes each opened pin before disposing the controller.
            mPins?.Where(p => p != null).ToList().ForEach(p => mGpio.ClosePin(p.PinNumber));
            mGpio.Dispose();
            mGpio = null;
        }
        mPins = null;
    }

    protected override void InitGpioPin(GPIO_Definition pin, bool isOutput, bool initialOutputIsHigh = false)
    {
        mPins[(int)pin] = mGpio.OpenPin((int)pin);
        if (isOutput)
        {
            mPins[(int)pin].Write(initialOutputIsHigh ? PinValue.High : PinValue.Low);
        }
        mPins[(int)pin].SetPinMode(isOutput ? PinMode.Output : PinMode.Input);
    }

    protected override void CreateInterruptHandler(GPIO_Definition pin, Action<bool> callback, bool isActiveLow)
    {
        // The callback gets true on the active edge (falling when active-low, rising otherwise)
        // and false on the opposite edge. The matching unsubscribe is stored in mEventDisposalList
        // so the handler can be detached later.
        var edge = isActiveLow ? PinEventTypes.Falling : PinEventTypes.Rising;
        PinChangeEventHandler handler = (sender, args) =>
        {
            callback?.Invoke(args.ChangeType == edge);
        };
        mPins[(int)pin].ValueChanged += handler;
        mEventDisposalList.Add(()=>mPins[(int)pin].ValueChanged -= handler);
    }

    protected override bool ReadGpioPin(GPIO_Definition pin)
    {
        return mPins[(int)pin].Read() == PinValue.High;
    }
    #endregion
    protected override ISpiHal GetSpiProvider()
    {
        return new SpiProviderLinux();
    }

    protected override II2cProvider GetI2cProvider()
    {
        return new I2cProviderLinux();
    }
}

internal class SpiProviderLinux:ISpiHal,ISpiWriter
{
    private SpiDevice mDevice;
    public async Task<ISpiWriter> Connect(byte channel, int frequency)
    {
        // Uses bus 0 with the channel as chip select, in SPI mode 3; the device is created on a
        // thread-pool thread and the provider returns itself as the writer.
        var settings = new SpiConnectionSettings(0,channel);
        settings.ClockFrequency = frequency;
        settings.Mode = SpiMode.Mode3;
        mDevice = await Task.Run(()=> SpiDevice.Create(settings));
        return this;
    }
    public void Write(byte command, byte address, byte data)
    {
        // Each write is one three-byte transfer; it does nothing before Connect or after Dispose.
        mDevice?.Write([command, address, data]);
    }
    
    public void Dispose()
    {
        mDevice?.Dispose();
        mDevice = null;
    }
}
