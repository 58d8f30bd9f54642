/*
 * Converts DateTime values to and from milliseconds since the Unix epoch and formats them for
 * display.
 */
using System;

namespace norvilor.BTApp.Foundation.Support
{
    public static class DateTimeHelper
    {
        private static DateTime BaseDateUTC => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static DateTime BaseDateUnspecified => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);


        public static long GetMillisecondsFrom1970(DateTime dateTime)
        {
            // UTC values are measured from a UTC epoch; Local and Unspecified values both from an
            // Unspecified one, so local wall-clock time is counted with no offset applied.
            if (dateTime.Kind == DateTimeKind.Utc)
            {
                // The long cast truncates fractional milliseconds toward zero, so 1.9 ms becomes
                // 1.
                return (long)(dateTime.Subtract(BaseDateUTC).TotalMilliseconds);
            }

            return (long)(dateTime.Subtract(BaseDateUnspecified).TotalMilliseconds);
        }

        public static DateTime GetUtcDateTimeFromMillis(long milliseconds)
        {
            return BaseDateUTC.Add(TimeSpan.FromMilliseconds(milliseconds));
        }
        public static DateTime GetUnspecifiedTimeFromMillis(long milliseconds)
        {
            return BaseDateUnspecified.Add(TimeSpan.FromMilliseconds(milliseconds));
        }

        public static string FormatLongDateString(DateTime dateTime)
        {
            // Day and month names follow the current culture.
            return dateTime.ToString("dddd, dd. MMMM yyyy");
        }

        public static string FormatShortTimeString(DateTime dateTime)
        {
            return dateTime.ToString("HH:mm");
        }
    }
}
