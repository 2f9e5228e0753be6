using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Pelrarel.API;
using Pelrarel.Classes.Mail;
using Pelrarel.Config;
using Pelrarel.Shared.Api;
using Xunit;

namespace Pelrarel.Tests
{
    public class MailManagerTests
    {
        [Fact]
        public void ImapAccountFetchesTheMailStoredInSentAndInbox()
        {
            // The sample mail that stubs/dovecot/start.sh stores
            var manager = new MailManager(TestData.DovecotMailbox("mailpass"), Guid.NewGuid(), TestData.Token);

            // The third argument decides whether the raw message is returned: with true EmailBytes
            // holds the full message, and the INBOX fetch below passes false and gets null.
            var sent = manager.GetRecentEmailsImap(DateTime.Now.AddDays(-1), "Sent", true).Single(m => m.Subject == "Sample outgoing mail");
            Assert.Equal("sync@example.com", sent.Sender);
            // Recipients keep their stored case and order, so the second address stays upper case.
            Assert.Equal(new[] { "alice@example.com", "BOB.WORK@example.com" }, sent.Recipient);
            Assert.Equal("Sample outgoing mail body", sent.PlainTextBody.Trim());
            Assert.Equal("<p>Sample outgoing mail body</p>", sent.HtmlBody.Trim());
            Assert.Contains("Subject: Sample outgoing mail", Encoding.ASCII.GetString(sent.EmailBytes));

            var received = manager.GetRecentEmailsImap(DateTime.Now.AddDays(-1), "INBOX", false).Single(m => m.Subject == "Sample incoming mail");
            Assert.Equal("carol@example.com", received.Sender);
            Assert.Null(received.EmailBytes);

            var wrongPassword = new MailManager(TestData.DovecotMailbox("wrong"), Guid.NewGuid(), TestData.Token);
            // Assert.Throws matches the exact type, so the failed login must raise a plain
            // Exception, not a subclass.
            var error = Assert.Throws<Exception>(() => wrongPassword.GetRecentEmailsImap(DateTime.Now.AddDays(-1), "INBOX", false));
            Assert.StartsWith("Could not authenticate", error.Message);
        }

        [Fact]
        public async Task MicrosoftAccountRefreshesItsTokenAndFetchesOverGraph()
        {
            var account = new ConfiguredAccount
            {
                Id = Guid.NewGuid(),
                MailSettings = new MailSettings { EmailType = EmailType.Microsoft, EmailAddress = "sync@example.com", OAuthAccessToken = "expired", OAuthRefreshToken = TestData.RefreshToken, OAuthExpiryDate = DateTimeOffset.Now.AddHours(-1) }
            };
            var server = TestData.StartStandIn(new PelraRelSettings { ConfiguredAccounts = { account } }, out string folder);
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "graph", "SENT"));
                // The five-day-old mail falls before the one-day cutoff, so the Single call
                // further down passes only if the date filter drops it.
                foreach (var (id, date) in new[] { ("new", DateTimeOffset.Now), ("old", DateTimeOffset.Now.AddDays(-5)) })
                    File.WriteAllText(Path.Combine(folder, "graph", "SENT", id + ".eml"),
                        $"Date: {date:R}\r\nFrom: sync@example.com\r\nTo: alice@example.com\r\nSubject: Graph {id}\r\n\r\nGraph {id} body\r\n");

                var manager = new MailManager(account.MailSettings, account.Id, TestData.Token);
                // The expiry lies an hour in the past, so constructing the manager alone must
                // already have replaced the access token, before any fetch.
                Assert.NotEqual("expired", account.MailSettings.OAuthAccessToken);
                ApiManager.Instance.Initialize(TestData.Token);
                var served = (await ApiManager.Instance.GetPelraRelSettings()).ConfiguredAccounts.Single().MailSettings;
                // The refreshed token must also have been sent back to the API, so the settings it
                // serves carry the same value.
                Assert.Equal(account.MailSettings.OAuthAccessToken, served.OAuthAccessToken);

                // This account reads over Graph, so the mail comes from the graph/SENT files
                // written above, not from Dovecot.
                var mail = manager.GetRecentEmailsImap(DateTime.Now.AddDays(-1), "Sent", true).Single();
                Assert.Equal("Graph new", mail.Subject);
                Assert.Equal(new[] { "alice@example.com" }, mail.Recipient);
                Assert.Equal("Graph new body", mail.PlainTextBody.Trim());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
