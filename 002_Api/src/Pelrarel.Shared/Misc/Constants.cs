using System;

namespace Pelrarel.Shared.Misc
{
    /// <summary>
    /// Names and addresses shared by the service's parts
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Name of the service, and of its log
        /// </summary>
        public const string ServiceName = "Link2 Mail Sync";

        /// <summary>
        /// Name of the API client's log
        /// </summary>
        public const string AgentLogName = "Link2 Mail Sync Agent";

        /// <summary>
        /// Path of the account status under Hostname
        /// </summary>
        public const string ApiGetAccountStatus = "v1/account/status";

        /// <summary>
        /// Path of the account's settings under Hostname
        /// </summary>
        public const string ApiGetPelraRelSettings = "v1/settings";

        /// <summary>
        /// Chilkat's unlock code. The product's purchased code is not part of this source, and none is made.
        /// </summary>
        public const string ChilkatUnlockCode = "";

        /// <summary>
        /// Address of the Pelrarel API (setting: PELRAREL_API_URL)
        /// </summary>
        public static string Hostname => Setting("PELRAREL_API_URL", "https://api.example/");

        /// <summary>
        /// Address of the OAuth refresh service (setting: PELRAREL_OAUTH_URL)
        /// </summary>
        public static string OAuthHostname => Setting("PELRAREL_OAUTH_URL", "https://oauth.example/");

        /// <summary>
        /// Address of Microsoft Graph (setting: PELRAREL_GRAPH_URL)
        /// </summary>
        public static string GraphHostname => Setting("PELRAREL_GRAPH_URL", "https://graph.microsoft.com/");

        private static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }
    }
}
