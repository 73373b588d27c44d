namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Command codes of the PC link (2 bytes on the wire). The board names each code once; the
    /// upper-case names the PC side uses are aliases of the same code.
    /// </summary>
    public enum HardwareCommands
    {
        Reserved = 0x00,

        // Handled by the lock board.
        BatteryEjectMode = 0x01,
        BootLoaderExecute = 0x02,
        CameraEcho = 0x03,
        GetBootStatus = 0x04,
        RequestBatteryControlStatus = 0x05,
        RequestLockStatus = 0x06,
        SetCameraPowerState = 0x07,
        SetLockSwitchCount = 0x08,
        SetSystemLEDs = 0x09,
        SetSystemMode = 0x0A,
        LockBox = 0x0B,
        ReadChargerRegister = 0x0C,
        SetPowerState = 0x0D,

        DrawerROIData = 0x0E,
        TrainDrawerROIs = 0x0F,
        DefineROI = 0x10,
        BoxStatus = 0x11,
        CameraHealth = 0x12,
        LockBoardHealth = 0x13,
        BadDrawerScanFault = 0x14,
        TakeImage = 0x15,
        ArchiveImage = 0x16,
        SendCalData = 0x17,
        BurnCameraWindowData = 0x18,
        SetCameraID = 0x19,
        SetSystemConfiguration = 0x1A,
        SetCameraDrawerData = 0x1B,
        SetCanvasOffsets = 0x1C,
        ArchiveImageTransferComplete = 0x1D,
        SetAuditImageOptions = 0x1E,
        SetCameraDebugOptions = 0x1F,
        ToolHistogramBitmap = 0x20,
        SetOperationalOptions = 0x21,
        ReportCalibrationData = 0x22,
        ArchiveJPEG = 0x23,
        SetSerialNumber = 0x24,
        CameraShutdown = 0x25,
        HardwareTest = 0x26,
        SetCutInValues = 0x27,
        BatteryControlStatusResponse = 0x28,
        FrontButtonPress = 0x29,
        DoorStatus = 0x2A,
        RelayState = 0x2B,
        ReportTagData = 0x2C,
        ReportErrorState = 0x2D,
        ReportDewarpTableAverages = 0x2E,
        SendDewarpTableAverages = 0x2F,
        FlashErase = 0x30,
        FlashProgram = 0x31,
        ResponseCmd = 0x32,

        // Bootloader reads of the older boards; the lock board has no handler for them.
        BOOT_READ_ROW_COMMAND = 0x33,
        BOOT_READ_PROGRAM_COMMAND = 0x34,
        BOOT_READ_BYTE_COMMAND = 0x35,

        /// <summary>
        /// The only command whose payload may exceed 1 MB (a software package).
        /// </summary>
        SelfUpdate = 0xFFFE,

        // The same codes under the names the PC side uses.
        None = Reserved,
        ReportBootStatus = GetBootStatus,
        BOOT_STATUS_COMMAND = GetBootStatus,
        BOOT_REBOOT_COMMAND = BootLoaderExecute,
        BOOT_INITIATE_BOOT_COMMAND = ResponseCmd,
        BOOT_POWER_DOWN_COMMAND = SetPowerState,
        BOOT_ERASE_PANEL_COMMAND = FlashErase,
        BATTERY_EJECT_CONTROL_COMMAND = BatteryEjectMode,
        GET_BATTERY_CONTROL_STATUS_COMMAND = RequestBatteryControlStatus,
        QUERY_LOCK_STATE_COMMAND = RequestLockStatus,
        SET_LOCK_DELAY_COMMAND = SetLockSwitchCount,
        CONTROL_SYSTEM_LED_COMMAND = SetSystemLEDs,
        SET_SYSTEM_MODE_COMMAND = SetSystemMode,
        SET_BOX_LOCK_COMMAND = LockBox,
        GET_SMB_REGISTER_COMMAND = ReadChargerRegister,
        DrawerStatus = BoxStatus,
        GET_SPEED_COMMAND = CameraHealth,
        GET_CAMERA_HEALTH_COMMAND = BadDrawerScanFault,
        GET_REFERENCE_POINTS_COMMAND = ReportDewarpTableAverages,
        REPORT_FRONT_BUTTON = FrontButtonPress,
        GET_DOOR_STATUS_COMMAND = DoorStatus,
        UnlockDoorStatus = DoorStatus,
        REPORT_ERROR_STATE_STATUS = ReportErrorState,
    }
}
