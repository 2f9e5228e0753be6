// Stand-in for Chilkat's IMAP and MIME classes, which NuGet doesn't serve; not Chilkat itself.
// Only the members that MailManager calls are here, each handing on to MailKit or MimeKit.
// A failure comes back as Chilkat reports it: false or null, LastMethodSuccess false, the reason in LastErrorText.
// The server's certificate is accepted as it comes, as Chilkat does unless asked to check it.
// UnlockComponent is Chilkat's licence check: no unlock code is part of this source, so it never succeeds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    public class Imap
    {
        private readonly ImapClient _client = new ImapClient { ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true };
        private ImapFolder _folder;

        public bool Ssl { get; set; }
        public int Port { get; set; } = 143;
        public bool StartTls { get; set; }
        public string AuthMethod { get; set; } = "LOGIN";
        public bool PeekMode { get; set; }
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";
        public string LastErrorXml => "<error>" + SecurityElement.Escape(LastErrorText) + "</error>";

        public bool UnlockComponent(string unlockCode)
        {
            return Run<bool>(() => throw new InvalidOperationException("No Chilkat unlock code is part of this source: the component stays locked."), false);
        }

        public bool Connect(string hostname)
        {
            return Run(() =>
            {
                if (_client.IsConnected)
                    _client.Disconnect(true);
                _client.Connect(hostname, Port, Ssl ? SecureSocketOptions.SslOnConnect : StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                return true;
            }, false);
        }

        /// <summary>
        /// Logs in with the password, or with it as the OAuth access token when AuthMethod is XOAUTH2
        /// </summary>
        public bool Login(string login, string password)
        {
            return Run(() =>
            {
                if (AuthMethod == "XOAUTH2")
                    _client.Authenticate(new SaslMechanismOAuth2(login, password));
                else
                    _client.Authenticate(login, password);
                return true;
            }, false);
        }

        public Mailboxes ListMailboxes(string reference, string wildcardedMailbox)
        {
            return Run(() => new Mailboxes(_client.GetFolders(_client.PersonalNamespaces[0])), null);
        }

        public bool SelectMailbox(string mailbox)
        {
            return Run(() =>
            {
                _folder = (ImapFolder)_client.GetFolder(mailbox);
                _folder.Open(FolderAccess.ReadWrite);
                return true;
            }, false);
        }

        /// <summary>
        /// Sends the IMAP search query as written; the set holds the UIDs found
        /// </summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            return Run(() => new MessageSet { Ids = _folder.Search(criteria).UniqueIds }, null);
        }

        /// <summary>
        /// Fetches the messages; unless PeekMode is set, they are then marked \Seen
        /// </summary>
        public EmailBundle FetchBundle(MessageSet messageSet)
        {
            return Run(() =>
            {
                var bundle = new EmailBundle { Emails = messageSet.Ids.Select(id => new Email(_folder.GetMessage(id))).ToList() };
                if (!PeekMode && messageSet.Ids.Count > 0)
                    _folder.AddFlags(messageSet.Ids, MessageFlags.Seen, true);
                return bundle;
            }, null);
        }

        private T Run<T>(Func<T> method, T failed)
        {
            try
            {
                T result = method();
                LastMethodSuccess = true;
                LastErrorText = "";
                return result;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return failed;
            }
        }
    }

    public class Mailboxes
    {
        private readonly IList<IMailFolder> _folders;

        internal Mailboxes(IList<IMailFolder> folders)
        {
            _folders = folders;
        }

        public int Count => _folders.Count;

        public string GetName(int index) => _folders[index].FullName;

        /// <summary>
        /// Whether the mailbox has the attribute, named without its backslash ("All": the \All special-use folder)
        /// </summary>
        public bool HasFlag(int index, string flagName)
        {
            return Enum.TryParse(flagName.TrimStart('\\'), true, out FolderAttributes attribute) && _folders[index].Attributes.HasFlag(attribute);
        }
    }

    public class MessageSet
    {
        internal IList<UniqueId> Ids { get; set; }
    }

    public class EmailBundle
    {
        internal List<Email> Emails { get; set; }

        public int MessageCount => Emails.Count;

        public Email GetEmail(int index) => Emails[index];
    }

    public class Email
    {
        private MimeMessage _message;

        public Email() : this(new MimeMessage())
        {
        }

        internal Email(MimeMessage message)
        {
            _message = message;
        }

        public DateTime LocalDate => _message.Date.LocalDateTime;
        public string Subject => _message.Subject;
        public string FromAddress => _message.From.Mailboxes.FirstOrDefault()?.Address;
        public int NumTo => _message.To.Mailboxes.Count();

        public string GetToAddr(int index) => _message.To.Mailboxes.ElementAt(index).Address;
        public string GetPlainTextBody() => _message.TextBody;
        public string GetHtmlBody() => _message.HtmlBody;

        public bool SaveEml(string emlFilePath)
        {
            _message.WriteTo(emlFilePath);
            return true;
        }

        public bool SetFromMimeSb(StringBuilder sb)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString())))
                _message = MimeMessage.Load(stream);
            return true;
        }
    }

    public class StringBuilder
    {
        private readonly System.Text.StringBuilder _text = new System.Text.StringBuilder();

        public bool Append(string value)
        {
            _text.Append(value);
            return true;
        }

        /// <summary>
        /// Decodes the content in place from the encoding ("base64") into text of the charset
        /// </summary>
        public bool Decode(string encoding, string charset)
        {
            if (!encoding.Equals("base64", StringComparison.OrdinalIgnoreCase))
                return false;
            string decoded = Encoding.GetEncoding(charset).GetString(Convert.FromBase64String(_text.ToString()));
            _text.Clear().Append(decoded);
            return true;
        }

        public override string ToString() => _text.ToString();
    }
}
