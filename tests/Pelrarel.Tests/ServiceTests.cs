using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Pelrarel.API;
using Pelrarel.Config;
using Pelrarel.Service;
using Pelrarel.Shared.Api;
using Xunit;

namespace Pelrarel.Tests
{
    public class ServiceTests
    {
        private static void Call(ServiceBase service, string method, params object[] arguments)
        {
            // OnStart, OnStop and OnCustomCommand are protected on ServiceBase, so they are
            // reached through reflection. A misspelt name makes GetMethod return null and the call
            // throw.
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, arguments);
        }

        [Fact]
        public async Task ApiManagerGetsTheSettingsOnlyWithTheAccountToken()
        {
            var account = new ConfiguredAccount { Id = Guid.NewGuid() };
            var server = TestData.StartStandIn(new PelraRelSettings { ConfiguredAccounts = { account } }, out _);
            try
            {
                ApiManager.Instance.Initialize(TestData.Token);
                Assert.Equal(account.Id, (await ApiManager.Instance.GetPelraRelSettings()).ConfiguredAccounts.Single().Id);

                // Initialize swaps the token on the same instance, and the server accepts only
                // TestData.Token.
                ApiManager.Instance.Initialize("wrong-token");
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ApiManager.Instance.GetPelraRelSettings());

                // Only the path changes, so the server still answers, and a path it does not serve
                // must make the call return null rather than throw. The next StartStandIn resets
                // the variable.
                Environment.SetEnvironmentVariable("PELRAREL_API_URL", Environment.GetEnvironmentVariable("PELRAREL_API_URL").Replace("/api/", "/nothing/"));
                Assert.Null(await ApiManager.Instance.GetPelraRelSettings());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ServiceRecordsTheMailboxOnTheCrmOnlyForAnActiveAccount()
        {
            var account = TestData.CrmAccount(ApiType.ActApi);
            // Both directions are recorded, so the run below must yield two histories and two
            // attachments.
            account.RecordOutgoing = account.RecordIncoming = true;
            // The passwords encrypted as the Pelrarel API serves them (stubs/data/standin.json)
            account.MailSettings = TestData.DovecotMailbox("IMI6cXh4QTBrHlJ3ipLrAFzxL0f0h2ZZ3VWmMvK83Mw=");
            account.ApiSettings.EncryptedPassword = "fyG+fhKKyqWcyVkIf4M7e/A76GzDFU3yKlOr9rRDECM=";
            var server = TestData.StartStandIn(new PelraRelSettings { ConfiguredAccounts = { account } }, out _);
            // The service reads its token from the saved configuration, not from ApiManager.
            new ConfigurationManager().SaveConfig(new ConfigItem { Token = TestData.Token });
            var output = Console.Out;
            var log = new StringWriter();
            // The service's log goes to the console, which is captured here and restored in the
            // finally block.
            Console.SetOut(log);
            var service = new Service1();
            try
            {
                // The account is expired: the run stops at the account check
                Call(service, "OnStart", new object[] { new string[0] });
                TestData.WaitFor(() => log.ToString().Contains("User does not have an active, non-expired account."), 30);
                Assert.Empty(TestData.Records(account));

                // Once active, a manual sync (command 129) records the mail that came since the last sync
                Thread.Sleep(1000);
                // The Dovecot mailbox keeps mail across runs, so a unique subject lets Single find
                // only this run's mail.
                string subject = "Service run " + Guid.NewGuid();
                TestData.StoreMail("Sent", "sync@example.com", "bob.work@example.com", subject + " out");
                TestData.StoreMail("INBOX", "carol@example.com", "sync@example.com", subject + " in");
                server.AccountActive = true;
                DateTime activated = DateTime.Now;
                Call(service, "OnCustomCommand", 129);
                // Records lists histories and then attachments, so four means two of each.
                TestData.WaitFor(() => TestData.Records(account).Count == 4, 120);

                var records = TestData.Records(account);
                var outgoing = records.Single(r => (string)r["Regarding"] == subject + " out");
                var incoming = records.Single(r => (string)r["Regarding"] == subject + " in");
                Assert.Equal(Guid.Parse("c0000000-0000-4000-8000-00000000000b"), (Guid)outgoing["Contacts"].Single()["ID"]);
                // 1 and 2 are the outgoing and incoming history types set by CrmAccount.
                Assert.Equal(1, (int)outgoing["HistoryTypeID"]);
                Assert.Equal(Guid.Parse("c0000000-0000-4000-8000-00000000000c"), (Guid)incoming["Contacts"].Single()["ID"]);
                Assert.Equal(2, (int)incoming["HistoryTypeID"]);
                Assert.Equal(2, records.Count(r => r["Attachment"] != null));

                // A run that fails (the API refuses the token) leaves the last sync time of the run that got through
                TestData.WaitFor(() => new ConfigurationManager().LoadConfig().LastSyncTicks > activated.Ticks, 30);
                var config = new ConfigurationManager().LoadConfig();
                config.Token = "refused-token";
                new ConfigurationManager().SaveConfig(config);
                Call(service, "OnCustomCommand", 129);
                TestData.WaitFor(() => log.ToString().Contains("Error during email sync"), 90);
                // The failed run must not advance LastSyncTicks past the value loaded before it.
                Assert.Equal(config.LastSyncTicks, new ConfigurationManager().LoadConfig().LastSyncTicks);
            }
            finally
            {
                // The service is stopped before the server, so it makes no further calls to a
                // closed port.
                Call(service, "OnStop");
                server.Stop();
                Console.SetOut(output);
            }
        }
    }
}
