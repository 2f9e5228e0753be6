using System.Security;
using System.Security.Cryptography;

namespace Pelrarel.Config
{
    /// <summary>
    /// Configure ApiSettings
    /// </summary>
    public class ApiSettings
    {

        #region Props

        /// <summary>
        /// API type via PelvoDex
        /// </summary>
        public ApiType ApiType { get; set; }

        /// <summary>
        /// Url to API server
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// Database name
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password for logging in, but will be stored as encrypted string.
        /// </summary>
        public string EncryptedPassword { get; set; }

        #endregion

        #region Ctor
        /// <summary>
        /// All strings start as null until assigned. The EncryptedPassword setter stores its value
        /// as given, so callers must pass text that is already encrypted.
        /// </summary>
        public ApiSettings()
        {
        }
        #endregion

    }
}
