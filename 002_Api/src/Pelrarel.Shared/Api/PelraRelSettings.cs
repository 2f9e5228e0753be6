using System.Collections.Generic;
using Pelrarel.Config;

namespace Pelrarel.Shared.Api
{
    /// <summary>
    /// The settings of a Pelrarel account, as the Pelrarel API serves them
    /// </summary>
    public class PelraRelSettings
    {
        /// <summary>
        /// Mailbox accounts to synchronize
        /// </summary>
        public List<ConfiguredAccount> ConfiguredAccounts { get; set; } = new List<ConfiguredAccount>();

        /// <summary>
        /// Preferences for all accounts
        /// </summary>
        public GlobalPreferences GlobalPreferences { get; set; } = new GlobalPreferences();
    }
}
