/*
 * Converts a DateTime to whole milliseconds since DateTime.MinValue, dropping any leftover ticks.
 */
using System;

namespace FrameworkExtensions
{
    public static class DateTimeExtensions
    {
        public static long TotalMilliseconds(this DateTime that)
        {
            return that.Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
