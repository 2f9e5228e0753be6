/*
 * Pairs a text value with a numeric timestamp and converts that timestamp to a local DateTime.
 */
using System;

namespace Pelrarel.Mail.Timestamps
{
    internal class TimestampedValue
    {
        public string Text { get; set; }
        public long Timestamp { get; set; }
        /// <summary>
        /// Timestamp is read as milliseconds since the Unix epoch, and integer division drops the
        /// sub-second part: 1500 becomes one second after the epoch in UTC, then shifts to the
        /// machine's zone.
        /// </summary>
        public DateTime ToLocalTime()
        {
            long unix = Timestamp / 1000;
            DateTime utcDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix);
            var timeZone = TimeZoneInfo.Local;
            return TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, timeZone);
        }
    }
}
