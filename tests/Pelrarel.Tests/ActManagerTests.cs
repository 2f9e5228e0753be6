using System;
using System.Linq;
using System.Text;
using Pelrarel.Act;
using Pelrarel.Config;
using Pelrarel.Shared.Dto;
using Xunit;

namespace Pelrarel.Tests
{
    public class ActManagerTests
    {
        // Contacts of stubs/data/act.json
        private static readonly Guid Alice = Guid.Parse("c0000000-0000-4000-8000-00000000000a");
        private static readonly Guid Bob = Guid.Parse("c0000000-0000-4000-8000-00000000000b");
        private static readonly Guid Carol = Guid.Parse("c0000000-0000-4000-8000-00000000000c");
        private static readonly Guid ChrisUser = Guid.Parse("c0000000-0000-4000-8000-00000000000d");
        private static readonly Guid Dan = Guid.Parse("c0000000-0000-4000-8000-00000000000e");

        private static EmailMessage Mail(string sender, params string[] recipients)
        {
            return new EmailMessage
            {
                EmailDate = new DateTime(2026, 12, 1, 9, 30, 0),
                Subject = "fw: Offer.",
                PlainTextBody = "Plain body",
                HtmlBody = "<p>Plain body</p>",
                Sender = sender,
                Recipient = recipients.ToList(),
                EmailBytes = Encoding.ASCII.GetBytes("Subject: fw: Offer.\r\n\r\nPlain body")
            };
        }

        private static Guid[] Contacts(Newtonsoft.Json.Linq.JObject history)
        {
            return history["Contacts"].Select(c => (Guid)c["ID"]).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void OutgoingMailIsRecordedOnceOnEachContactThatARecipientMatches()
        {
            var account = TestData.CrmAccount(ApiType.ActApi);

            new ActManager(account, new GlobalPreferences()).AttachOutgoingEmail(
                Mail("sync@example.com", "ALICE@example.com", "alice@example.com", "bob.work@example.com", "dan@example.com", "Carol@Example.com", "nobody@example.com"));

            var records = TestData.Records(account);
            Assert.Equal(2, records.Count);
            Assert.Equal(new[] { Alice, Bob, Carol, Dan }, Contacts(records[0]));
            // Outgoing mail is history type 1, and incoming mail is type 2.
            Assert.Equal(1, (int)records[0]["HistoryTypeID"]);
            Assert.Equal("fw: Offer.", (string)records[0]["Regarding"]);
            Assert.Equal("Plain body", (string)records[0]["Details"]);
            Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), (DateTime)records[0]["StartTime"]);
            // The second record is the attachment, tied to the history by its ID.
            Assert.Equal((string)records[0]["ID"], (string)records[1]["HistoryID"]);
            // The file name is the subject with "fw: " and the trailing dot removed.
            Assert.Equal("Offer", (string)records[1]["AttachmentName"]);
            Assert.Equal(Mail("").EmailBytes, (byte[])records[1]["Attachment"]);
        }

        [Fact]
        public void IncomingMailIsRecordedOnItsSendersContact()
        {
            var account = TestData.CrmAccount(ApiType.ActApi);

            new ActManager(account, new GlobalPreferences()).AttachIncomingEmail(Mail("bob.work@example.com", "sync@example.com"));

            var history = TestData.Records(account)[0];
            Assert.Equal(new[] { Bob }, Contacts(history));
            Assert.Equal(2, (int)history["HistoryTypeID"]);
        }

        [Fact]
        public void RulesChooseTheContactsAndWhatIsRecorded()
        {
            // Database users only with RecordToDatabaseUsers
            var account = TestData.CrmAccount(ApiType.ActApi);
            // The sender matches only a database user, so nothing is recorded until
            // RecordToDatabaseUsers is set.
            new ActManager(account, new GlobalPreferences()).AttachIncomingEmail(Mail("sync@example.com"));
            Assert.Empty(TestData.Records(account));
            account.RecordToDatabaseUsers = true;
            new ActManager(account, new GlobalPreferences()).AttachIncomingEmail(Mail("sync@example.com"));
            Assert.Equal(new[] { ChrisUser }, Contacts(TestData.Records(account)[0]));

            // The exclusion field keeps out Eve, whose "No Sync" holds Yes
            account = TestData.CrmAccount(ApiType.ActApi);
            // "no sync" is given in lower case against the field "No Sync".
            var exclusion = new GlobalPreferences { EnabledExclusionField = true, ExclusionFieldName = "no sync", ExclusionFieldValue = "Yes" };
            new ActManager(account, exclusion).AttachOutgoingEmail(Mail("sync@example.com", "alice@example.com", "eve@example.com"));
            Assert.Equal(new[] { Alice }, Contacts(TestData.Records(account)[0]));

            exclusion.ExclusionFieldName = "Missing";
            // An exclusion field name that matches no field throws instead of being ignored.
            var error = Assert.Throws<Exception>(() => new ActManager(account, exclusion).AttachOutgoingEmail(Mail("sync@example.com", "alice@example.com")));
            Assert.StartsWith("Rule Set does not exist", error.Message);

            // No match, or no address, records nothing; Subject records the subject as details and attaches nothing
            account = TestData.CrmAccount(ApiType.ActApi);
            account.HistoryRecordingType = HistoryRecordingType.Subject;
            var manager = new ActManager(account, new GlobalPreferences());
            // An apostrophe in the address raises no filter error and matches no contact.
            manager.AttachOutgoingEmail(Mail("sync@example.com", "o'neil@example.com"));
            manager.AttachOutgoingEmail(Mail("sync@example.com", ""));
            manager.AttachIncomingEmail(Mail(null));
            Assert.Empty(TestData.Records(account));
            manager.AttachOutgoingEmail(Mail("sync@example.com", "alice@example.com"));
            // Single: Subject mode writes one history with "Subject:" and the subject as details,
            // and no attachment record.
            Assert.Equal("Subject:fw: Offer.", (string)TestData.Records(account).Single()["Details"]);

            Assert.Equal("Report", ActManager.CleanFileName("re: Report.."));
            // File names are cut to 255 characters.
            Assert.Equal(255, ActManager.CleanFileName(new string('x', 300)).Length);
        }

        [Fact]
        public void KupidAccountRecordsOutgoingAndIncomingMail()
        {
            var account = TestData.CrmAccount(ApiType.Kapi);
            var manager = new ActManager(account, new GlobalPreferences());

            manager.AttachOutgoingEmail(Mail("sync@example.com", "dan@example.com"));
            manager.AttachIncomingEmail(Mail("carol@example.com", "sync@example.com"));

            // Attachment records have no HistoryTypeID and are filtered out here.
            var histories = TestData.Records(account).Where(r => r["HistoryTypeID"] != null).ToList();
            Assert.Equal(new[] { Dan }, Contacts(histories[0]));
            Assert.Equal(1, (int)histories[0]["HistoryTypeID"]);
            Assert.Equal(new[] { Carol }, Contacts(histories[1]));
            Assert.Equal(2, (int)histories[1]["HistoryTypeID"]);
        }
    }
}
