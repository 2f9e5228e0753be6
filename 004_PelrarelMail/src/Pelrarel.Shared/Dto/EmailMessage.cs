using System;
using System.Collections.Generic;

namespace Pelrarel.Shared.Dto
{
    /// <summary>
    /// A mail fetched from a mailbox
    /// </summary>
    public class EmailMessage
    {
        public DateTime EmailDate { get; set; }

        public string Subject { get; set; }

        public string PlainTextBody { get; set; }

        public string HtmlBody { get; set; }

        public string Sender { get; set; }

        public List<string> Recipient { get; set; }

        /// <summary>
        /// The whole mail (.eml), when it was asked for
        /// </summary>
        public byte[] EmailBytes { get; set; }
    }
}
