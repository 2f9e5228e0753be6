using Newtonsoft.Json;

namespace Pelrarel.Config
{
    /// <summary>
    /// Implicit values run from 0 (FiveMinutes) to 10 (OneDay). Each value is a position in this
    /// list, not a duration. Adding a member anywhere except the end shifts the numbers of the
    /// members after it.
    /// </summary>
    public enum SyncInterval
    {
        /// <summary>
        /// 5 minutes
        /// </summary>
        FiveMinutes,
        /// <summary>
        /// 10 minutes
        /// </summary>
        TenMinutes,
        /// <summary>
        /// 30 minutes
        /// </summary>
        ThirtyMinutes,
        /// <summary>
        /// 1 hour
        /// </summary>
        OneHour,
        /// <summary>
        /// 2 hours
        /// </summary>
        TwoHours,
        /// <summary>
        /// 4 hours
        /// </summary>
        FourHours,
        /// <summary>
        /// 6 hours
        /// </summary>
        SixHours,
        /// <summary>
        /// 8 hours
        /// </summary>
        EightHours,
        /// <summary>
        /// 10 hours
        /// </summary>
        TenHours,
        /// <summary>
        /// 12 hours
        /// </summary>
        TwelveHours,
        /// <summary>
        /// 1 day
        /// </summary>
        OneDay
    }
}
