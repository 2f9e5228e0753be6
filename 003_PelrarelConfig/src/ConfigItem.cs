namespace Pelrarel.Config
{
    /// <summary>
    /// Serialized to JSON by ConfigurationManager, so these property names are the file's keys.
    /// </summary>
    public class ConfigItem
    {
        /// <summary>
        /// Business Central PassToken
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Last Synchronization Ticks
        /// </summary>
        public long LastSyncTicks { get; set; }
    }
}
