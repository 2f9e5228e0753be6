using System;

namespace Pelrarel.Config
{
    /// <summary>
    /// Configuration of a mailbox account
    /// </summary>
    public class ConfiguredAccount
    {
        #region Props
        /// <summary>
        /// Generated ID for Mailbox Account
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Check if we record outgoing mail
        /// </summary>
        public bool RecordOutgoing { get; set; }

        /// <summary>
        /// Check if we record incoming mail
        /// </summary>
        public bool RecordIncoming { get; set; }

        /// <summary>
        /// Type of logging for recordings
        /// </summary>
        public int OutgoingHistoryType { get; set; }

        /// <summary>
        /// Type of logging for recordings
        /// </summary>
        public int IncomingHistoryType { get; set; }

        /// <summary>
        /// Check if we record to DatabaseUsers
        /// </summary>
        public bool RecordToDatabaseUsers { get; set; }

        /// <summary>
        /// MailSettings
        /// </summary>
        public MailSettings MailSettings { get; set; }

        /// <summary>
        /// ApiSettings
        /// </summary>
        public ApiSettings ApiSettings { get; set; }

        /// <summary>
        /// MailListenerType
        /// </summary>
        public HistoryRecordingType HistoryRecordingType { get; set; }
        #endregion

        #region Ctor
        /// <summary>
        /// Every property keeps its default value. Id is Guid.Empty, both history types are 0, and
        /// MailSettings and ApiSettings are null. Callers must assign these before use.
        /// </summary>
        public ConfiguredAccount()
        {
        }
        #endregion

    }

}
