/*
 * Stores one int reading per enum code, replacing the value when a code repeats, and turns the set
 * into bytes for sending or text for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

namespace ToolControlHardware.LockBoardPi.PowerSystem {
  public class GenericHealth<T_KEY_TYPE> where T_KEY_TYPE : Enum, IConvertible {
    private readonly Dictionary<T_KEY_TYPE, int> mHealthData;

    public GenericHealth() {
      mHealthData = new Dictionary<T_KEY_TYPE, int>();
    }

    public void Clear() {
      mHealthData.Clear();
    }

    public void Add(T_KEY_TYPE code, int value) { 
      if(mHealthData.ContainsKey(code)) {
        mHealthData[code] = value;
      } else {
        mHealthData.Add(code, value);
      }
    }

    public int? GetValue(T_KEY_TYPE code) {
      if(mHealthData.ContainsKey(code)) {
        return mHealthData[code];
      } else {
        return null;
      }
    }


    public List<byte> GetData() {
      var data = new List<byte>();
      foreach(var kvp in mHealthData) {
        // Each entry becomes three bytes: the code as a byte, then the value's bytes at index 0
        // and 1 as returned by GetByte. Entries follow dictionary enumeration order.
        data.Add(kvp.Key.ToByte(null));
        data.Add(kvp.Value.GetByte(0));
        data.Add(kvp.Value.GetByte(1));
      }
      
      return data;
    }

    public String LogInfo() {
      // Produces text such as " BatteryVoltage=12000; Temperature=2980;", with a leading space
      // before each pair.
      return string.Join("", mHealthData.Select(d => $" {d.Key}={d.Value};"));
    }
  }
}
