using EVLEVAN;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Pelrarel.Config;
using Pelrarel.Classes.Mail;
using Pelrarel.Act;
using Pelrarel.API;
using Pelrarel.Shared.Api;
using Pelrarel.Shared;
using EVLEVAN.Logging;
using System.ComponentModel;
using Pelrarel.Shared.Dto;
using Crypto;

namespace Pelrarel.Service
{
    public class Service1 : ServiceBase
    {
        private Task _backgroundSyncTask;
        private CancellationTokenSource _cancellationTokenSource;
        private DateTime _lastSyncTime = DateTime.MinValue;
        private SyncInterval _syncInterval;
        private static bool _isSyncRunning = false;
        private bool ManualSync = false;
        private IContainer components;

        public Service1()
        {
            InitializeComponent();
            InitializeBackgroundTask();
        }

        private void InitializeBackgroundTask()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            Logger.Instance.Initialize("", 30, false);
        }

        protected override void OnStart(string[] args)
        {
            // Start the background task
            _backgroundSyncTask = Task.Run(Service_SyncRun, _cancellationTokenSource.Token);

            Logger.Instance.Log($"Pelrarel Sync Service Started");
        }

        /// <summary>
        /// Trigger an email sync manually.
        /// </summary>
        /// <param name="command"></param>
        protected override void OnCustomCommand(int command)
        {
            // Windows passes custom commands in the range 128 to 255. Only 129 is acted on, and it
            // just sets a flag that the loop reads on its next pass.
            try
            {
                // Invoke an email sync which will sync all email and send it into Pelrarel.
                if (command == 129) ManualSync = true;
            }
            catch (Exception ex)
            {
                EVLEVAN.Logging.Logger.Instance.Log(ex.Message, EVLEVAN.Logging.LogLevel.Error);
            }
        }
        
        private async void Service_SyncRun() {
            Thread.Sleep(1000);

            do
            {
                // Skip rest of loop if Sync is still running
                if (_isSyncRunning) continue;

                var actManagers = new Dictionary<string, ActManager>();

                try
                {
                    // Before any settings have been fetched, _syncInterval still holds its default
                    // value.
                    var _sleepTime = GlobalPreferences.GetSyncInterval(_syncInterval);

                    _isSyncRunning = true;

                    // A missing config falls back to an empty item, so the token check below
                    // handles it.
                    ConfigItem config = new ConfigurationManager().LoadConfig() ?? new ConfigItem();

                    if (String.IsNullOrEmpty(config.Token))
                    {
                        Logger.Instance.Log("No Pelrarel account found.");
                        Thread.Sleep(60000);
                        // In a do-while loop, continue goes to the cancellation check, so a stop
                        // request still ends the loop.
                        continue;
                    }

                    // A stored value of zero means no sync has been saved yet. Any other value is
                    // the start time of the last completed run.
                    if (config.LastSyncTicks == 0) _lastSyncTime = DateTime.MinValue;
                    else _lastSyncTime = new DateTime(config.LastSyncTicks);

                    // A manual request skips the interval check. With a 15-minute interval and a
                    // last sync at 10:00, a pass at 10:05 sleeps one minute and checks again.
                    if (!ManualSync && _lastSyncTime + _sleepTime > DateTime.Now)
                    {
                        // Sleep for one minute if last sync was less than interval ago
                        Thread.Sleep(60000);
                        continue;
                    }
                    else if (ManualSync)
                    {
                        // Reset manual sync
                        ManualSync = false;
                    }

                    Logger.Instance.Log("Starting email sync");
                    Logger.Instance.Log($"Last sync time was: {_lastSyncTime}");
                    // The previous sync time is kept as this run's lower bound. The field then
                    // moves to the start of this run, so mail arriving during the run falls into
                    // the next run's window.
                    DateTime lastSyncTimeInner = _lastSyncTime;
                    _lastSyncTime = DateTime.Now;

                    // On the first run it looks back one day. Starting at 10:00 on a Tuesday, it
                    // fetches mail since 10:00 on Monday.
                    if (lastSyncTimeInner == DateTime.MinValue)
                    {
                        lastSyncTimeInner = DateTime.Now.AddDays(-1);
                    }


                    // Initialize API at the start
                    ApiManager.Instance.Initialize(config.Token);

                    // Check if user has an active, non-expired account. If not, skip this run.
                    AccountStatus accountStatus = ApiManager.Instance.GetAccountStatus().Result;
                    // The expiry is compared against the current UTC time.
                    if (DateTimeOffset.UtcNow > accountStatus.Expiry) {
                        Logger.Instance.Log("User does not have an active, non-expired account.", LogLevel.Warning);
                        // The sync time still moves forward while the account is expired. Mail
                        // from the expired period is therefore not fetched once the account is
                        // active again.
                        config.LastSyncTicks = _lastSyncTime.Ticks;
                        new ConfigurationManager().SaveConfig(config);
                        Thread.Sleep(60000);
                        continue;
                    }

                    Logger.Instance.Log("Attempting to get PelraRel settings...");

                    PelraRelSettings settings = await ApiManager.Instance.GetPelraRelSettings();

                    Logger.Instance.Log($"Got settings with {settings.ConfiguredAccounts.Count} accounts");
                    foreach (var acct in settings.ConfiguredAccounts)
                    {
                        Logger.Instance.Log($"Account: {acct.MailSettings.EmailAddress}");
                    }
                    
                    // Store the sync interval for the next run
                    _syncInterval = settings.GlobalPreferences.SyncInterval;

                    foreach (var account in settings.ConfiguredAccounts)
                    {
                        try
                        {   
                            Logger.Instance.Log($"Syncing: {account.MailSettings.EmailAddress}");

                            // Cancellation is checked once per account. After the break, the run
                            // still saves its sync time below.
                            if (_cancellationTokenSource.IsCancellationRequested) {
                                Logger.Instance.Log("Canceling run", LogLevel.Warning);
                                break;
                            }

                            // Decrypt account
                            account.MailSettings.Password = new PasswordCipher().Decrypt(account.MailSettings.Password);
                            // From here on, EncryptedPassword holds the decrypted value, and the
                            // ActManager is built from this account object.
                            account.ApiSettings.EncryptedPassword = new PasswordCipher().Decrypt(account.ApiSettings.EncryptedPassword);

                            // Create a MailManager for each account
                            var mailManager = new MailManager(account.MailSettings, account.Id, config.Token);

                            // Create Act manager for each user, or reuse the existing one
                            ActManager actManager;
                            // Accounts that share an API username share one ActManager. The
                            // dictionary only lives for one run.
                            if (!actManagers.ContainsKey(account.ApiSettings.Username))
                            {
                                Logger.Instance.Log("Creating Act manager");
                                actManager = new ActManager(account, settings.GlobalPreferences);
                                actManagers.Add(account.ApiSettings.Username, actManager);
                            }
                            else
                            {
                                actManager = actManagers[account.ApiSettings.Username];
                            }

                            if (account.RecordOutgoing)
                            {
                                Logger.Instance.Log("Syncing outgoing emails");
                                SyncAccountEmails(account, mailManager, lastSyncTimeInner, actManager, "Sent", false);
                            }

                            if (account.RecordIncoming)
                            {
                                Logger.Instance.Log("Syncing incoming emails");
                                SyncAccountEmails(account, mailManager, lastSyncTimeInner, actManager, "INBOX", true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one account does not stop the others. The sync time is
                            // still saved, so that account's window is not fetched again.
                            Logger.Instance.Log($"Error processing account {account.MailSettings.EmailAddress} (Profiler): {ex}", LogLevel.Error);
                        }
                    }

                    // Save the start of this run as the last sync time only once the run got through
                    config.LastSyncTicks = _lastSyncTime.Ticks;
                    new ConfigurationManager().SaveConfig(config);
                }
                catch (Exception ex)
                {
                    // The sync time is not saved on this path, so the next run fetches the same
                    // window again. The sleep limits retries to about one per minute.
                    Logger.Instance.Log($"Error during email sync: {ex.Message}", LogLevel.Error);
                    Thread.Sleep(60000);
                }
                finally
                {
                    _isSyncRunning = false;
                    actManagers = null;
                }
            } while (!_cancellationTokenSource.IsCancellationRequested);
        }

        private void SyncAccountEmails(ConfiguredAccount account, MailManager mailManager, DateTime lastSyncTime, ActManager actManager, string folder, bool incoming)
        {
            Logger.Instance.Log("Retrieving emails");

            // Full history is requested only for the recording types that include attachments.
            bool fullHistory = account.HistoryRecordingType == HistoryRecordingType.SubjectAndAttachments || account.HistoryRecordingType == HistoryRecordingType.SubjectBodyAndAttachments;
            List<EmailMessage> emails = mailManager.GetRecentEmailsImap(lastSyncTime, folder, fullHistory);

            if (emails == null || emails.Count == 0)
            {
                Logger.Instance.Log("No new emails found");
                return;
            }

            foreach (var email in emails)
            {
                Logger.Instance.Log("Email: " + email.Subject);
                Logger.Instance.Log("Email date: " + email.EmailDate.ToString());

                // Only emails dated at or after the lower bound are attached. An email dated
                // exactly at the bound is kept.
                if (email.EmailDate < lastSyncTime)
                {
                    Logger.Instance.Log("Email is older than the last sync, skipping");
                    continue;
                }

                Logger.Instance.Log("Attaching email: " + email.Subject);
                if (incoming) actManager.AttachIncomingEmail(email);
                else actManager.AttachOutgoingEmail(email);
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Stop the background tasks if needed
                _cancellationTokenSource?.Cancel();
                _backgroundSyncTask?.Dispose();
            }
            catch (Exception)
            {

            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Link2 Mail Sync";
        }

        #endregion

    }
}
