// Stand-in for the lock board's GPIO pins, used by the tests: it keeps each pin's level;
// Set changes an input and raises its interrupt callbacks (true on the active edge).
using System;
using System.Collections.Generic;
using ToolControlHardware.LockBoardPi.BoardHardware;

namespace Stubs.LockBoard
{
    public class GpioStandIn
    {
        private readonly Dictionary<GPIO_Definition, bool> mLevels = new Dictionary<GPIO_Definition, bool>();
        private readonly List<KeyValuePair<GPIO_Definition, Action<bool>>> mInterrupts = new List<KeyValuePair<GPIO_Definition, Action<bool>>>();

        public void Write(GPIO_Definition pin, bool level)
        {
            lock (mLevels)
            {
                mLevels[pin] = level;
            }
        }

        public bool Read(GPIO_Definition pin)
        {
            lock (mLevels)
            {
                return mLevels.TryGetValue(pin, out var level) && level;
            }
        }

        public void AddInterrupt(GPIO_Definition pin, Action<bool> callback, bool isActiveLow)
        {
            lock (mInterrupts)
            {
                mInterrupts.Add(new KeyValuePair<GPIO_Definition, Action<bool>>(pin, level => callback(level != isActiveLow)));
            }
        }

        public void Set(GPIO_Definition pin, bool level)
        {
            Write(pin, level);
            List<KeyValuePair<GPIO_Definition, Action<bool>>> interrupts;
            lock (mInterrupts)
            {
                interrupts = new List<KeyValuePair<GPIO_Definition, Action<bool>>>(mInterrupts);
            }
            interrupts.FindAll(i => i.Key == pin).ForEach(i => i.Value(level));
        }
    }
}
