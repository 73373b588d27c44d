/*
 * Drives the status LEDs from a background loop that flips a phase flag. Each color has a mode. On
 * every phase change the loop works out the on/off state and calls that color's controller only
 * when the state differs from the last one sent. All colors start in Blink with an unknown state,
 * so the first update drives every LED. ChangeColorMode only records the mode, which takes effect
 * at the next phase. Dispose stops the loop after its current cycle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.StatusLeds {
  public class StatusLedManager {
    public enum Colors { Red, Green }
    public enum Modes { Off, Solid, Blink, Blink_Inverted }

    private const String LOG_PREFIX = "LED";

    private readonly Dictionary<Colors, Modes> mColorModes = new Dictionary<Colors, Modes>();
    private readonly Dictionary<Colors, bool?> mColorStates = new Dictionary<Colors, bool?>();
    private readonly Dictionary<Colors, Action<bool>> mLedControllers;

    private volatile bool mDisposed;

    public StatusLedManager(Dictionary<Colors, Action<bool>> ledControllers) {
      mLedControllers = ledControllers;
      foreach(var c in mLedControllers.Keys) {
        mColorModes.Add(c, Modes.Blink);
        mColorStates.Add(c, null);
      }
    }

    public void Dispose() {
      mDisposed = true;
    }

    public void Start() {
      Task.Run(async () => {
        var lastError = string.Empty;
        while(!mDisposed) {
          try {
            // The false phase lasts 4.5 s and the true phase 0.5 s, so Blink is on briefly and
            // Blink_Inverted is on most of the time.
            await Task.Delay(500);
            UpdateLeds(false);
            await Task.Delay(4500);
            UpdateLeds(true);

            lastError = string.Empty;
          } catch(Exception ex) {
            // The same error message is logged once, and is logged again only after a cycle
            // completes without error.
            if(!lastError.Equals(ex.Message)) {
              lastError = ex.Message;
              DisplayLogHelper.Add(LOG_PREFIX, ex.Message);
            }
          }
        }
      });
    }

    private void UpdateLeds(bool isOdd) {
      foreach(var c in mLedControllers.Keys) {
        var newState = mColorModes[c] switch
        {
          Modes.Off => false
          , Modes.Solid => true
          , Modes.Blink => isOdd
          , Modes.Blink_Inverted => !isOdd
          , _ => false
        };

        // The stored state starts as null, so the first comparison always differs and the
        // controller is called.
        if (newState != mColorStates[c]) {
          mLedControllers[c](newState);
          mColorStates[c] = newState;
        }
      }
    }

    public void ChangeColorMode(Colors c, Modes mode) {
      mColorModes[c] = mode;
      DisplayLogHelper.Add(LOG_PREFIX, $"color = {c}; {nameof(mode)} = {mode}");
    }
  }
}
