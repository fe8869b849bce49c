/*
 * Converts a date to whole milliseconds since the Unix epoch, and leaves a null nullable date as
 * null.
 */
using System;

namespace Obrevik.DataServer.Extensions
{
    static class DateTimeExtension
    {
        static internal double ToUnixTimestamp(this DateTime date)
        {
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Only Local dates are converted; Utc and Unspecified dates are taken as already UTC.
            // For example, a UTC time 2.0009 seconds after the epoch gives 2000.9 ms, which floors
            // to 2000.
            DateTime dt = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
            return Math.Floor((dt - start).TotalMilliseconds);
        }

        static internal double? ToUnixTimestamp(this DateTime? date)
        {
            if (date != null)
                return ToUnixTimestamp(date.Value);
            else
                return null;
        }
    }
}
