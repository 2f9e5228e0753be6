using System;

namespace Pelrarel.Config
{
    /// <summary>
    /// Settings of a mailbox
    /// </summary>
    public class MailSettings
    {
        public string EmailAddress { get; set; }

        public EmailType EmailType { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public bool UseSsl { get; set; }

        public bool UseTls { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Password, encrypted as the Pelrarel API serves it until the service decrypts it
        /// </summary>
        public string Password { get; set; }

        public string OAuthAccessToken { get; set; }

        public string OAuthRefreshToken { get; set; }

        public DateTimeOffset OAuthExpiryDate { get; set; }
    }
}
