/*
 * Times the PreciseDelay and PrecisionDelay methods with a Stopwatch through the Elapsed helper.
 * One fact checks lower bounds on each wait and a tight upper bound on the fastest of nine short
 * PrecisionDelay runs. The other expects 0 and 1001 ms to throw everywhere, and an already
 * cancelled token to make SpinWaitWithCancellation return false.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Tools.CQ.LI.Maths;
using Xunit;

namespace Tests
{
    public class DelayTests
    {
        private static double Elapsed(Action delay)
        {
            var watch = Stopwatch.StartNew();
            delay();
            return watch.Elapsed.TotalMilliseconds;
        }

        [Fact]
        public void DelaysWaitAtLeastTheTimeAsked()
        {
            // PreciseDelay counts whole milliseconds from a truncated start, so it may end 1 ms early.
            Assert.True(Elapsed(() => PreciseDelay.SpinWait(20)) >= 19);
            Assert.True(Elapsed(() => PreciseDelay.BusyWait(20)) >= 19);
            Assert.True(Elapsed(() => PreciseDelay.AdaptiveDelay(30)) >= 29);
            Assert.True(Elapsed(() => Assert.True(PreciseDelay.SpinWaitWithCancellation(20, CancellationToken.None))) >= 19);
            // PrecisionDelay gets no 1 ms allowance, unlike the PreciseDelay calls above.
            Assert.True(Elapsed(() => PrecisionDelay.DelayMilliseconds(20)) >= 20);

            // A sleep of a whole millisecond near the end overshoots every run by tenths of one;
            // the fastest run is the one no other thread slowed.
            double fastest = double.MaxValue;
            for (int i = 0; i < 9; i++)
                fastest = Math.Min(fastest, Elapsed(() => PrecisionDelay.DelayMilliseconds(5)));
            // Only 0.1 ms of overshoot is allowed on the 5 ms asked.
            Assert.True(fastest < 5.1, $"fastest {fastest} ms");
        }

        [Fact]
        public void DelaysRefuseTimesOutOfRangeAndStopWhenCancelled()
        {
            // Both values throw for every method, while 5 to 100 ms are accepted elsewhere in
            // these tests.
            foreach (var milliseconds in new[] { 0, 1001 })
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => PreciseDelay.SpinWait(milliseconds));
                Assert.Throws<ArgumentOutOfRangeException>(() => PreciseDelay.BusyWait(milliseconds));
                Assert.Throws<ArgumentOutOfRangeException>(() => PreciseDelay.AdaptiveDelay(milliseconds));
                Assert.Throws<ArgumentOutOfRangeException>(() => PreciseDelay.SpinWaitWithCancellation(milliseconds, CancellationToken.None));
                Assert.Throws<ArgumentOutOfRangeException>(() => PrecisionDelay.DelayMilliseconds(milliseconds));
            }
            // The token is cancelled from construction, so the call is expected to report false
            // instead of completing the wait.
            Assert.False(PreciseDelay.SpinWaitWithCancellation(100, new CancellationToken(true)));
        }
    }
}
