/*
 * Fetches recent messages from one mailbox and turns each into an EmailMessage. A MailManager
 * keeps a single Chilkat Imap object and a MailSettings object. The constructor and ReloadSettings
 * both push the settings onto the Imap object; for Google or Microsoft accounts they first refresh
 * an expired OAuth access token and post the new tokens to the server. GetRecentEmailsImap is the
 * entry point. Microsoft accounts are sent to Graph REST calls that return raw MIME, and every
 * other type goes through an IMAP search and fetch. Both paths pass each message through
 * WrapChilkatEmail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Chilkat;

using Pelrarel.Config;
using Pelrarel.Shared.Misc;
using Pelrarel.Shared.Dto;
using Pelrarel.Mail;
using Pelrarel.Mail.GoogleApi;
using Pelrarel.Mail.Timestamps;

using Newtonsoft.Json;

using EVLEVAN.Logging;
using System.Net.Http;
using System.Web;
using System.IO;

namespace Pelrarel.Classes.Mail {
    public class MailManager {
        private MailSettings _settings;
        private readonly Guid _Id;
        private readonly string _LantenoToken;
        /// <summary>
        /// One Imap instance is created per manager and reused by every sync call, so its port, SSL
        /// and auth settings persist between calls.
        /// </summary>
        private Imap _ChilkatImap;

        public Guid Id => _Id;
        public string LantenoToken => _LantenoToken;
        /// <summary>
        /// Reports the Chilkat error details from the most recent operation on the shared Imap
        /// object.
        /// </summary>
        public string LastError => _ChilkatImap?.LastErrorXml;

        /// <summary>
        /// The component is unlocked before any other use. RestartConnection may make blocking HTTP
        /// calls to refresh tokens, so construction can block and can throw.
        /// </summary>
        public MailManager(MailSettings settings, Guid id, string lantenoToken) {
            _ChilkatImap = new Imap();
            _ChilkatImap.UnlockComponent(Pelrarel.Shared.Misc.Constants.ChilkatUnlockCode);

            _Id = id;
            _LantenoToken = lantenoToken;

            _settings = settings;

            RestartConnection();
        }

        #region Public Methods

        /// <summary>
        /// Replacing the settings reapplies them at once, including a possible token refresh.
        /// </summary>
        public void ReloadSettings(MailSettings settings) {
            _settings = settings;

            RestartConnection();
        }

        #endregion

        /// <summary>
        /// Only applies connection options and does not connect; Connect and the host are used
        /// later in GetRecentEmailsImap. OAuth types get port 993 with SSL after the token check.
        /// Types that match no branch leave the Imap object unchanged.
        /// </summary>
        private void RestartConnection() {
            if (_settings.EmailType == EmailType.IMAP) {
                _ChilkatImap.Ssl = _settings.UseSsl;
                _ChilkatImap.Port = _settings.Port;
                _ChilkatImap.StartTls = _settings.UseTls;
            } else if (_settings.EmailType == EmailType.Google || _settings.EmailType == EmailType.Microsoft) {
                MailAuthHelper();
                _ChilkatImap.Port = 993;
                _ChilkatImap.Ssl = true;
            }
        }

        private void MailAuthHelper() {
            OAuthTokens authTokens = null;
            string baseUrl = "";

            // Nothing is refreshed while the current time has not passed the stored expiry, so
            // repeated restarts within a token's lifetime make no HTTP calls.
            if (DateTimeOffset.Now <= _settings.OAuthExpiryDate)
                return;

            // The refresh endpoint is chosen by provider: the shared OAuth host plus "microsoft"
            // or "google".
            if (_settings.EmailType == EmailType.Microsoft)
                baseUrl = Constants.OAuthHostname + "microsoft";
            else if (_settings.EmailType == EmailType.Google)
                baseUrl = Constants.OAuthHostname + "google";

            using (HttpClient httpClient = new HttpClient()) {
                using (var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/refresh?token={HttpUtility.UrlEncode(_settings.OAuthRefreshToken)}")) {
                    // Blocks synchronously on the async call with .Result.
                    var response = httpClient.SendAsync(request).Result;
                    string jsonResponse = response.Content.ReadAsStringAsync().Result;

                    // On a failed refresh the response body becomes the exception message, and
                    // _settings keeps its old tokens.
                    if (!response.IsSuccessStatusCode)
                        throw new Exception(jsonResponse);

                    authTokens = JsonConvert.DeserializeObject<OAuthTokens>(jsonResponse);

                    // If the response carries no new refresh token, the previous one is kept so
                    // the next refresh can still work.
                    if (string.IsNullOrEmpty(authTokens.RefreshToken))
                        authTokens.RefreshToken = _settings.OAuthRefreshToken;
                }
            }

            // The new expiry, access token and refresh token are written into _settings, so later
            // IMAP and Graph calls use the fresh access token.
            _settings.OAuthExpiryDate = authTokens.ExpiryTime;

            _settings.OAuthAccessToken = authTokens.AccessToken;

            _settings.OAuthRefreshToken = authTokens.RefreshToken;

            using (HttpClient httpClient = new HttpClient()) {
                using (HttpRequestMessage saveTokensRequest = new HttpRequestMessage(new HttpMethod("POST"), Constants.Hostname + "v1/mail/" + Id.ToString())) {
                    saveTokensRequest.Headers.Add("Authorization", "Bearer " + LantenoToken);
                    saveTokensRequest.Headers.Add("Accept", "application/json");
                    saveTokensRequest.Headers.Add("device", Environment.MachineName);

                    // The tokens are serialized twice, so the request body is a JSON string whose
                    // content is the token object's JSON text.
                    saveTokensRequest.Content = new StringContent(JsonConvert.SerializeObject(JsonConvert.SerializeObject(authTokens)), System.Text.Encoding.UTF8, "application/json");

                    httpClient.SendAsync(saveTokensRequest).Wait();
                }
            }
        }

        /// <summary>
        /// Builds the dd-MMM-yyyy form that IMAP SEARCH expects. The month abbreviation uses the
        /// invariant culture and is upper-cased, so day 7 of March gives "07-MAR-" followed by the
        /// four-digit year.
        /// </summary>
        public static string ToImapDate(DateTime lastSyncDate) {
            return $"{lastSyncDate.ToString("dd")}-{lastSyncDate.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture).ToUpper()}-{lastSyncDate.ToString("yyyy")}";
        }

        public List<EmailMessage> GetRecentEmailsImap(DateTime lastSyncDate, string folderName, bool saveEmailBytes) {
            List<EmailMessage> emails = new List<EmailMessage>();

            // For Google, the host, username and password in _settings are overwritten before
            // connecting.
            if (_settings.EmailType == EmailType.Google) {
                // Gmail IMAP requires the password to equal the OAuth Access Token
                _settings.Host = "imap.gmail.com";
                // XOAUTH2 makes the Login call send the access token, now stored as the password,
                // instead of a plain password.
                _ChilkatImap.AuthMethod = "XOAUTH2";
                _settings.Password = _settings.OAuthAccessToken;
                _settings.Username = _settings.EmailAddress;
            } else if (_settings.EmailType == EmailType.Microsoft) {
                return GetRecentEmailsFromOutlook(lastSyncDate, folderName, saveEmailBytes);
            }

            // Connects and logs in again on every sync call; either failure throws.
            if (!_ChilkatImap.Connect(_settings.Host))
                throw new Exception("Could not connect");

            if (!_ChilkatImap.Login(_settings.Username, _settings.Password))
                throw new Exception("Could not authenticate\r\n" + _ChilkatImap.LastErrorText);

            if (folderName.ToLower() == "all mail") {
                if (_settings.Host.ToLower().Trim() == "outlook.office365.com") {
                    if (folderName.ToLower() == "inbox")
                        folderName = "INBOX";
                } else {
                    // Searching for "all mail" lists every mailbox and takes the first one
                    // carrying the "All" flag. If none has it, the name stays "all mail" and the
                    // select below must match it literally.
                    Mailboxes mailboxes = _ChilkatImap.ListMailboxes("", "*");

                    if (!_ChilkatImap.LastMethodSuccess)
                        throw new Exception("Failed to get folder list" + _ChilkatImap.LastErrorText);

                    for (int i = 0; i < mailboxes.Count; i++) {
                        if (mailboxes.HasFlag(i, "All")) {
                            folderName = mailboxes.GetName(i);
                            Logger.Instance.Log($"Using '{folderName}' as all mail folder!");
                            break;
                        }
                    }
                }
            }

            // A failed select throws; the message says inbox whatever folder was requested.
            if (!_ChilkatImap.SelectMailbox(folderName))
                throw new Exception("Could not select mailbox inbox");

            Logger.Instance.Log("Getting all emails from server since" + lastSyncDate.ToString());

            // Peek mode fetches messages without marking them as seen on the server.
            _ChilkatImap.PeekMode = true;

            string imapLookup = ToImapDate(lastSyncDate);
            String query = $"SINCE {imapLookup}";
            // SINCE compares dates only, so every message from the whole day of lastSyncDate is
            // returned, even ones earlier than its time of day. The true argument makes the search
            // return UIDs.
            MessageSet messages = _ChilkatImap.Search(query, true);

            EmailBundle bundle = _ChilkatImap.FetchBundle(messages);

            // A null bundle yields an empty list instead of an error.
            if (bundle == null)
                return emails;

            Logger.Instance.Log("Syncing " + bundle.MessageCount);

            for (int i = 0; i < bundle.MessageCount; i++) {
                Email current = bundle.GetEmail(i);

                EmailMessage message = WrapChilkatEmail(saveEmailBytes, current);

                emails.Add(message);
            }

            return emails;
        }

        /// <summary>
        /// Writes the message as .eml to a fixed temp file name, reads the bytes back and deletes
        /// the file. Any leftover file is deleted first so SaveEml starts fresh.
        /// </summary>
        private static byte[] GetEmailBytes(Chilkat.Email email) {
            string filepath = Path.Combine(Path.GetTempPath(), "mail.eml");

            if (File.Exists(filepath))
                File.Delete(filepath);

            email.SaveEml(filepath);

            byte[] emailBytes = File.ReadAllBytes(filepath);

            File.Delete(filepath);

            return emailBytes;
        }

        /// <summary>
        /// The Graph query widens the window by a day on each side, from lastSyncDate minus one day
        /// to now plus one day. "yyy" gives a four-digit year for four-digit years. At most 1000
        /// ids are requested, and only this single response is read.
        /// </summary>
        private List<EmailMessage> GetRecentEmailsFromOutlook(DateTime lastSyncDate, string folderName, bool saveEmailBytes) {
            List<EmailMessage> emails = new List<EmailMessage>();
            EmailList emailIds = new EmailList();

            using (HttpClient httpClient = new HttpClient()) {
                Logger.Instance.Log("Getting list of email ids");

                Logger.Instance.Log("Downloading all email metadata from " + lastSyncDate.AddDays(-1).ToString());
                Logger.Instance.Log("Downloading all email metadata until " + DateTime.Now.AddDays(1).ToString());

                Logger.Instance.Log("Using folder " + folderName);

                using (var request = new HttpRequestMessage(HttpMethod.Get, $"{Constants.GraphHostname}v1.0/me/mailFolders/{folderName.ToUpper()}/messages?select=id&$filter=receivedDateTime ge {lastSyncDate.AddDays(-1).ToString("yyy-MM-dd")} and receivedDateTime le {DateTime.Now.AddDays(1).ToString("yyy-MM-dd")}&$top=1000")) {
                    request.Headers.Add("Authorization", "Bearer " + _settings.OAuthAccessToken);
                    var response = httpClient.SendAsync(request).Result;

                    if (!response.IsSuccessStatusCode)
                        throw new Exception("Outlook API Error" + response.StatusCode.ToString() + " " + response.Content.ReadAsStringAsync().Result);

                    emailIds = JsonConvert.DeserializeObject<EmailList>(response.Content.ReadAsStringAsync().Result);

                    // A 250 ms pause follows the listing call before per-message requests begin.
                    System.Threading.Thread.Sleep(250);
                }
            }

            // A null result or an empty id list returns an empty list.
            if (emailIds == null || emailIds.Messages.Count == 0)
                return emails;

            Logger.Instance.Log("Downloading all email metadata and body's");

            foreach (GoogleEmailId emailId in emailIds.Messages) {
                using (HttpClient httpClient2 = new HttpClient()) {
                    // Each message is fetched by id under the account's EmailAddress path, with a
                    // new HttpClient for each request.
                    using (var request2 = new HttpRequestMessage(HttpMethod.Get, $"{Constants.GraphHostname}v1.0/users/{_settings.EmailAddress}/messages/{emailId.Id}?select=internetMessageHeaders,import,body,subject,from,sender")) {
                        request2.Headers.Add("Authorization", "Bearer " + _settings.OAuthAccessToken);
                        var response2 = httpClient2.SendAsync(request2).Result;

                        if (!response2.IsSuccessStatusCode)
                            throw new Exception("Outlook API Error" + response2.StatusCode.ToString() + " " + response2.Content.ReadAsStringAsync().Result);

                        // The response is read as a TimestampedValue. Its converted time is the
                        // received time, and its Text carries the base64-encoded MIME.
                        var email = JsonConvert.DeserializeObject<TimestampedValue>(response2.Content.ReadAsStringAsync().Result);
                        DateTime receivedDateTime = email.ToLocalTime();

                        // The first message received before lastSyncDate ends the whole loop, so
                        // any ids after it are not fetched.
                        if (receivedDateTime < lastSyncDate) {
                            Logger.Instance.Log("Old email found!!! " + receivedDateTime.ToString());
                            break;
                        }

                        Chilkat.StringBuilder sbMime = new Chilkat.StringBuilder();
                        sbMime.Append(email.Text);
                        // Decoding the base64 in place leaves raw MIME text, which Chilkat parses
                        // into an Email below.
                        sbMime.Decode("base64", "us-ascii");

                        Chilkat.Email message = new Chilkat.Email();
                        message.SetFromMimeSb(sbMime);

                        EmailMessage ourEmail = WrapChilkatEmail(saveEmailBytes, message);

                        emails.Add(ourEmail);

                        Logger.Instance.Log("Downloading email!" + receivedDateTime.ToString());

                        // A 500 ms pause per message means 20 messages take at least 10 seconds.
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }

            return emails;
        }

        /// <summary>
        /// Maps a Chilkat Email onto EmailMessage. The recipient list is attached before it is
        /// filled, so the To addresses added in the loop show up in the message because it is the
        /// same list. Only To addresses are copied.
        /// </summary>
        private static EmailMessage WrapChilkatEmail(bool saveEmailBytes, Chilkat.Email current) {
            List<String> to = new List<string>();

            EmailMessage message = new EmailMessage() { EmailDate = current.LocalDate, Subject = current.Subject, PlainTextBody = current.GetPlainTextBody(), HtmlBody = current.GetHtmlBody(), Recipient = to, Sender = current.FromAddress };

            for (int x = 0; x < current.NumTo; x++) {
                to.Add(current.GetToAddr(x));
            }

            // Raw bytes are captured only on request, because each capture writes and reads a temp
            // file.
            if (saveEmailBytes)
                message.EmailBytes = GetEmailBytes(current);
            return message;
        }
    }
}
