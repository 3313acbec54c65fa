using System;
using System.Diagnostics;

namespace Hangfire.Pro.Redis
{
    /// <summary>
    /// Monotonic timestamps, unaffected by changes of the wall clock.
    /// </summary>
    internal static class StopwatchHelper
    {
        public static long GetTimestamp() => Stopwatch.GetTimestamp();

        public static TimeSpan Elapsed(long start) => Elapsed(GetTimestamp(), start);

        public static TimeSpan Elapsed(long now, long start) => Stopwatch.GetElapsedTime(start, now);
    }
}
