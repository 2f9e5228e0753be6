using System;

namespace Pelrarel.Shared.Api
{
    /// <summary>
    /// Status of the Pelrarel account, as the Pelrarel API serves it
    /// </summary>
    public class AccountStatus
    {
        /// <summary>
        /// The account is active until this moment
        /// </summary>
        public DateTimeOffset Expiry { get; set; }
    }
}
