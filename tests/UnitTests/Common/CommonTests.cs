/*
 * Exercises the Common infrastructure: event aggregator subscription by event type, one-shot and
 * repeating timers, the throttler that coalesces requests, and the log writer. The timer and
 * throttler checks rest on real sleeps, so the wide margins between 20 ms periods and waits of
 * hundreds of milliseconds carry the assertions. Counts are incremented with Interlocked so that
 * increments made from a callback thread are not lost.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Common.EventAggregator;
using Common.Timers;
using ToolControlSystem;
using Xunit;

namespace UnitTests.Common
{
    public class EventAggregatorTests
    {
        [Fact]
        public void PublishedEventReachesSubscribersUntilUnsubscribed()
        {
            var aggregator = new EventAggregator();
            int calls = 0;
            Action<object> handler = _ => calls++;
            aggregator.GetEvent<Events.DateChangedEvent>().Subscribe(handler, true);

            aggregator.GetEvent<Events.DateChangedEvent>().Publish(null);
            // A different event type does not reach the DateChangedEvent handler, so the count
            // stays at 1.
            aggregator.GetEvent<Events.UserChangedTimeEvent>().Publish(null);
            Assert.Equal(1, calls);

            // The same delegate instance is passed back to Unsubscribe; after that, a publish
            // leaves the count at 1.
            aggregator.GetEvent<Events.DateChangedEvent>().Unsubscribe(handler);
            aggregator.GetEvent<Events.DateChangedEvent>().Publish(null);
            Assert.Equal(1, calls);
        }
    }

    public class TimerTests
    {
        [Fact]
        public void OneShotTimerFiresOnce()
        {
            int calls = 0;
            var timer = new OneShotTimer(() => Interlocked.Increment(ref calls), 20);
            timer.Start();
            // 300 ms is many times the 20 ms delay, so a second firing would show up as 2.
            Thread.Sleep(300);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void RepeatingTimerRepeatsUntilStopped()
        {
            int calls = 0;
            var timer = new RepeatingTimer(() => Interlocked.Increment(ref calls), 20);
            timer.Start();
            Thread.Sleep(400);
            timer.Stop();
            int atStop = calls;
            // 400 ms at a 20 ms period allows about 20 firings; requiring only 3 leaves room for a
            // slow scheduler.
            Assert.True(atStop >= 3, $"fired {atStop} times");
            // After Stop, another 200 ms must add no calls.
            Thread.Sleep(200);
            Assert.Equal(atStop, calls);
        }

        [Fact]
        public void ThrottlerCoalescesRequestsWithinAPeriod()
        {
            int calls = 0;
            using (var throttler = new Throttler(() => Interlocked.Increment(ref calls), 300))
            {
                // The first request runs at once, within 100 ms, rather than waiting out the 300
                // ms period.
                throttler.RequestAction();
                Thread.Sleep(100);
                Assert.Equal(1, calls);

                // Ten requests inside the period collapse into one pending action: none has run
                // after 50 ms, and exactly one more has run 500 ms later, for 2 in total.
                for (int i = 0; i < 10; i++)
                {
                    throttler.RequestAction();
                }
                Thread.Sleep(50);
                Assert.Equal(1, calls);
                Thread.Sleep(500);
                Assert.Equal(2, calls);
            }
        }
    }

    public class LogTests
    {
        [Fact]
        public void LogWritesWhatItIsGivenToItsFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tcs-log-" + Guid.NewGuid().ToString("N"));
            // A fresh temp directory per run means the files read below come from this log only.
            LogExtensions.InitializeLog(dir, "UnitTest");
            Log.Write(Log.Type.Error, "tool {0} not found", 42);
            // The entry is flushed before the files are read, so a buffered write cannot be
            // missed.
            Log.Flush();

            string text = string.Join("\n", Directory.GetFiles(dir).Select(File.ReadAllText));
            Assert.Contains("tool 42 not found", text);
        }
    }
}
