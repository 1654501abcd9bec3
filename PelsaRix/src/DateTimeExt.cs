using System;

namespace PelsaRix
{
    /// <summary>
    /// Conversions between DateTime and the trackers' clock, which counts seconds since
    /// 1970-01-01 UTC.
    /// </summary>
    public static class DateTimeExt
    {
        /// <summary>
        /// The result is a UTC DateTime.
        /// </summary>
        public static DateTime FromUnixTime(this uint seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        }

        /// <summary>
        /// Whole seconds since the epoch. A local time is converted to UTC first; a time of
        /// unspecified kind is taken as UTC.
        /// </summary>
        public static long ToUnixTime(this DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local
                ? dateTime.ToUniversalTime()
                : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return new DateTimeOffset(utc).ToUnixTimeSeconds();
        }
    }
}
