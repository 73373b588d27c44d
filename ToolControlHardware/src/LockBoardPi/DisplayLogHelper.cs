/*
 * Keeps a rolling, newest-first log of timestamped lines and pushes the whole text to an optional
 * display callback after each entry. Every public overload formats a prefix, an optional command
 * name and UART bytes into one line and passes it to the private Add. That method takes a lock so
 * concurrent callers update the list one at a time. When the display log is disabled, entries go
 * to Common.Log instead and are not stored.
 */
using System;
using System.Collections.Generic;

namespace ToolControlHardware.LockBoardPi {
  public static class DisplayLogHelper {
    public static bool EnableDisplayLog { get; set; } = true;
    public static Action<String> UpdateDisplayCallback { get; set; }

    private static readonly object mLockObject = new object();
    private static readonly List<String> mLog = new List<String>();

    private static void Add(String logString, String directionString = "-") {
      if (EnableDisplayLog) {
        lock (mLockObject) {
          mLog.Insert(0, $"{DateTime.UtcNow:dd/MM/yyyy HH:mm:ss:fff} (UTC) {directionString} {logString}");
          // Inserting at index 0 keeps newest first; when the count reaches 101 the entry at index
          // 100 (the oldest) is dropped, so at most 100 lines are kept.
          if (mLog.Count > 100) {
            mLog.RemoveAt(100);
          }
          UpdateDisplayCallback?.Invoke(String.Join(Environment.NewLine, mLog));
        }
      } else {
        Common.Log.Write(logString);
      }
    }

    public static void Add(String prefix, String logString, String directionString = "-") {
      Add(prefix + ": " + logString, directionString);
    }

    public static void Add(String prefix, String logString, byte[] data, bool isResponse = false) {
      var direction = isResponse ? ">" : "<";
      // Bytes render as hyphen-separated hex, e.g. {0x01, 0xA0} gives "01-A0"; null or empty data
      // prints {EMPTY}. "<" marks a request and ">" a response.
      var uartString = ((data != null) && (data.Length > 0)) ? BitConverter.ToString(data) : "{EMPTY}";
      Add(prefix ?? "", logString + " (" + uartString + ")", direction);
    }

    public static void Add(String prefix, Enum command, String logString, byte[] data, bool isResponse = false) {
      Add(prefix, $" {command}, {logString}", data, isResponse);
    }
  }
}
