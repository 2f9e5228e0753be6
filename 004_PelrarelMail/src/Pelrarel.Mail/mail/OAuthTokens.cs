/*
 * Holds an access token, a refresh token and the access token's expiry time.
 */
using System;

namespace Pelrarel.Mail
{
    public class OAuthTokens
    {
        public DateTimeOffset ExpiryTime { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
