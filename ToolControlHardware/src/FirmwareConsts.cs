/*
 * Holds the fixed firmware version and checksum words for each board type, plus two tests that
 * classify a reported version/checksum pair. For the Pi-based boards the checksum property returns
 * the version itself. The two classifiers depend on this: they require checksum == version and
 * match on the top hex digit of the version.
 */
namespace ToolControlHardware {
  /// <summary>
  /// If these values ever changed, checkout the Firmware repository and change the constants in FirmwareReleaseConstants.cs too!
  /// </summary>
  public static class FirmwareConsts {
    public static ushort CameraVersion { get { return 0x0304; } }
    public static ushort CameraChecksum { get { return 0x0695; } }
    public static ushort LockBoardVersion { get { return 0x802F; } }
    public static ushort LockBoardChecksum { get { return 0x293C; } }
    public static ushort BatteryControlVersion { get { return 0x800F; } }
    public static ushort BatteryControlChecksum { get { return 0xC478; } }
    public static ushort LockBoardPiVersion { get { return 0x9011; } }
    /// <summary>
    /// Pi builds have no separate checksum word; the version doubles as it, which both classifiers
    /// below require.
    /// </summary>
    public static ushort LockBoardPiCheckSum { get { return LockBoardPiVersion; } }
    public static ushort LockBoardPiLinuxVersion { get { return 0xA011; } }
    public static ushort LockBoardPiLinuxChecksum { get { return LockBoardPiLinuxVersion; } }

    public static ushort KeylessEntryPiVersion { get { return 0xB00C; } }
    public static ushort KeylessEntryPiChecksum { get { return KeylessEntryPiVersion; } }

    public static ushort LockBoardPiNewCertVersion { get { return 0x9008; } }

    public static bool IsLockBoardPi(ushort version, ushort checksum) {
      // Masks the top four bits, e.g. 0x9011 & 0xF000 = 0x9000, so (0x9011, 0x9011) is true and
      // 0x9008 also matches. (0x9011, 0x1234) and a Linux build such as 0xA011 do not.
      return ((version & 0xF000) == 0x9000) && (checksum == version);
    }

    public static bool IsLockBoardPiLinux(ushort version, ushort checksum) {
      return ((version & 0xF000) == 0xA000) && (checksum == version);
    }
  }
}
