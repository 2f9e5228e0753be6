using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrarel.Config;
using Pelrarel.Shared.Api;
using Pelrarel.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelrarel.Tests
{
    internal static class TestData
    {
        public const string Token = "test-token";
        public const string RefreshToken = "test-refresh-token";
        /// <summary>
        /// The encrypted passwords in ServiceTests were made with this key. Changing it makes them
        /// undecryptable.
        /// </summary>
        public const string PasswordKey = "Pelrarel Link2 Mail Sync";

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pelrarel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An account recording on a copy of the Act! stand-in's sample data file (stubs/data/act.json)
        /// </summary>
        public static ConfiguredAccount CrmAccount(ApiType apiType)
        {
            string folder = NewFolder();
            // Each account records into its own copy, so the sample file and earlier runs stay
            // untouched.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "act.json"), Path.Combine(folder, "act.json"));
            return new ConfiguredAccount
            {
                Id = Guid.NewGuid(),
                OutgoingHistoryType = 1,
                IncomingHistoryType = 2,
                HistoryRecordingType = HistoryRecordingType.SubjectBodyAndAttachments,
                ApiSettings = new ApiSettings { ApiType = apiType, ServerUrl = folder, Database = "act.json", Username = "chris", EncryptedPassword = "actpass" }
            };
        }

        /// <summary>
        /// What the CRM stand-in recorded for the account: histories, then attachments, in order
        /// </summary>
        public static List<JObject> Records(ConfiguredAccount account)
        {
            // ServerUrl is used as a folder path here, and the recordings sit beside the database
            // file.
            string file = Path.Combine(account.ApiSettings.ServerUrl, account.ApiSettings.Database) + ".histories.jsonl";
            // A missing file means nothing has been recorded yet, so WaitFor can poll before the
            // first write.
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        /// <summary>
        /// Starts the stand-in server on a free port with the settings, and points the service's addresses at it
        /// and its password key at the one that the stand-in's passwords are encrypted with
        /// </summary>
        public static StandInServer StartStandIn(PelraRelSettings settings, out string folder)
        {
            folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "standin.json"), JsonConvert.SerializeObject(new { Token, RefreshTokens = new[] { RefreshToken }, Settings = settings }));

            // Port 0 lets the system pick a free port. The listener is stopped straight away so
            // the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();

            var server = new StandInServer(prefix, folder);
            server.Start();
            // These variables are process-wide, which is one reason test parallelization is
            // disabled for the assembly.
            Environment.SetEnvironmentVariable("PELRAREL_API_URL", prefix + "api/");
            Environment.SetEnvironmentVariable("PELRAREL_OAUTH_URL", prefix + "oauth/");
            Environment.SetEnvironmentVariable("PELRAREL_GRAPH_URL", prefix + "graph/");
            Environment.SetEnvironmentVariable("PELRAREL_PASSWORD_KEY", PasswordKey);
            return server;
        }

        public static MailSettings DovecotMailbox(string password)
        {
            // Port 10143 is the local Dovecot mailbox, spoken to over plain IMAP.
            return new MailSettings { EmailType = EmailType.IMAP, EmailAddress = "sync@example.com", Host = "127.0.0.1", Port = 10143, Username = "sync@example.com", Password = password };
        }

        /// <summary>
        /// Stores a mail dated now in a folder of the local Dovecot mailbox
        /// </summary>
        public static void StoreMail(string folder, string from, string to, string subject)
        {
            using (var client = new ImapClient())
            {
                client.Connect("127.0.0.1", 10143, SecureSocketOptions.None);
                // This always uses the real mailbox password, whatever password the account under
                // test was given.
                client.Authenticate("sync@example.com", "mailpass");
                var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = subject + " body" } };
                message.From.Add(MailboxAddress.Parse(from));
                message.To.Add(MailboxAddress.Parse(to));
                client.GetFolder(folder).Append(message);
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked at least once before the deadline can fail the test
                // with "Timed out".
                Assert.True(DateTime.Now < until, "Timed out");
                Thread.Sleep(250);
            }
        }
    }
}
