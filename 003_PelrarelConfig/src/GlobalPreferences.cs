using System;

namespace Pelrarel.Config

{
    /// <summary>
    /// Global Preferences
    /// </summary>
    public class GlobalPreferences
    {
        /// <summary>
        /// Get or set whether or not we rely on the emailextended table to connect
        /// email to the users.
        /// </summary>
        public bool AttachMailToUsers { get; set; }

        /// <summary>
        /// Blacklisted mail domains
        /// </summary>
        public System.Collections.Generic.List<string> BlacklistedDomains { get; set; }

        /// <summary>
        /// Enable or disable use of exclusion field
        /// </summary>
        public bool EnabledExclusionField { get; set; }

        /// <summary>
        /// Field name for exclusion to compare with.
        /// </summary>
        public string ExclusionFieldName { get; set; }

        /// <summary>
        /// Field value to compare exclusion field with.
        /// </summary>
        public string ExclusionFieldValue { get; set; }

        /// <summary>
        /// Get or set the synchronization interval
        /// </summary>
        public SyncInterval SyncInterval { get; set; }

        /// <summary>
        /// Constructor to ensure the presence of collections
        /// </summary>
        public GlobalPreferences()
        {
            // The list is created here so it is not null after construction, though the public
            // setter can still replace it with null.
            BlacklistedDomains = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// Get the timespan value of a sync interval.
        /// </summary>
        /// <param name="interval"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static TimeSpan GetSyncInterval(SyncInterval interval)
        {
            // Each enum member maps to a fixed duration. For example, TwoHours gives 2 hours,
            // which is 7200 seconds, and FiveMinutes gives 300 seconds.
            switch (interval)
            {
                case SyncInterval.FiveMinutes:
                    return TimeSpan.FromMinutes(5.0);
                case SyncInterval.TenMinutes:
                    return TimeSpan.FromMinutes(10.0);
                case SyncInterval.ThirtyMinutes:
                    return TimeSpan.FromMinutes(30.0);
                case SyncInterval.OneHour:
                    return TimeSpan.FromHours(1.0);
                case SyncInterval.TwoHours:
                    return TimeSpan.FromHours(2.0);
                case SyncInterval.FourHours:
                    return TimeSpan.FromHours(4.0);
                case SyncInterval.SixHours:
                    return TimeSpan.FromHours(6.0);
                case SyncInterval.EightHours:
                    return TimeSpan.FromHours(8.0);
                case SyncInterval.TenHours:
                    return TimeSpan.FromHours(10.0);
                case SyncInterval.TwelveHours:
                    return TimeSpan.FromHours(12.0);
                // One day is given as 24 hours, the same span as TimeSpan.FromDays(1).
                case SyncInterval.OneDay:
                    return TimeSpan.FromHours(24.0);
                // A value with no case, such as an integer cast to SyncInterval, throws here. Any
                // new enum member therefore needs its own case.
                default:
                    throw new Exception("Unknown value for synchronization");
            }
        }
    }
}
