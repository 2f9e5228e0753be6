/*
 * Records emails as history entries on matching contacts. The constructor reads the API type from
 * the configuration, logs in to that API and loads its contact field list. Attaching an email
 * dispatches on the same API type. On the ActApi path, sender or recipient addresses become one
 * OR-joined contact filter, and the method returns early when no contact matches. Otherwise it
 * creates a single history record linked to every match and, in the attachment modes, adds the raw
 * email bytes to that record. `_config` is read again on each call and chooses the API, the detail
 * mode, the history types and whether users are included, while `GlobalPreferences` supplies the
 * optional exclusion rule.
 */
using AWAI.Framework;
using AWAI.Framework.Classes;
using AWAI.Framework.Classes.HistoryType;
using AWAI.Framework.Filtering;
using KAPI.Classes.Fields;
using EVLEVAN.Logging;
using Pelrarel.Config;
using Pelrarel.Shared.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelrarel.Act
{
    public partial class ActManager
    {
        #region Properties
        /// <summary>
        /// Consulted on every attach call, not only in the constructor, for the API type, history
        /// recording mode, incoming and outgoing history type IDs and whether user records may
        /// match.
        /// </summary>
        private readonly ConfiguredAccount _config;
        /// <summary>
        /// Gets the global settings
        /// </summary>
        public GlobalPreferences GlobalPreferences { get; }
        /// <summary>
        /// List of selected user fields (ACT version)
        /// </summary>
        public List<Field> ContactFieldNamesAct { get; private set; }
        /// <summary>
        /// List of selected user fields (KAPI version)
        /// </summary>
        public List<DBField> ContactFieldNamesKapi { get; private set; }

        /// <summary>
        /// Created only when the API type is ActApi; otherwise it stays null.
        /// </summary>
        private AWAIFramework _awaiFramework;
        /// <summary>
        /// Created only when the API type is Kapi; otherwise it stays null, as does the field list
        /// of the API that was not chosen.
        /// </summary>
        private KAPIFramework _kapiFramework;
        #endregion

        #region Constructor

        /// <summary>
        /// Logs in and fetches contact fields during construction, so a failed login or field fetch
        /// makes construction itself throw.
        /// </summary>
        public ActManager(ConfiguredAccount settings, GlobalPreferences globalPreferences)
        {
            _config = settings;
            GlobalPreferences = globalPreferences;
            Logger.Instance.Initialize(Pelrarel.Shared.Misc.Constants.ServiceName, 30, true);
            Logger.Instance.Log("project directory: ");

            switch (_config.ApiSettings.ApiType)
            {
                case ApiType.ActApi:
                    _awaiFramework = new AWAIFramework(_config.ApiSettings.ServerUrl, _config.ApiSettings.Database,
                        _config.ApiSettings.Username, _config.ApiSettings.EncryptedPassword);
                    _awaiFramework.LogIn();
                    ContactFieldNamesAct = _awaiFramework.GetFields(RecordType.Contact);
                    break;
                case ApiType.Kapi:
                    _kapiFramework = new KAPIFramework(_config.ApiSettings.ServerUrl, _config.ApiSettings.Database,
                        _config.ApiSettings.Username, _config.ApiSettings.EncryptedPassword);
                    _kapiFramework.LogIn();
                    ContactFieldNamesKapi = _kapiFramework.GetFields("Contact");
                    break;
                default:
                    // Any other API type throws here, so an instance never exists without one
                    // logged-in framework.
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Attempt look up recipients against the API. Then, load the selected record type and attach contents of the RFC822 into the new history record (note)
        /// </summary>
        /// <param name="email"></param>
        public void AttachOutgoingEmail(EmailMessage email)
        {
            // There is no default branch, so an API type other than these two returns without
            // attaching anything.
            switch (_config.ApiSettings.ApiType)
            {
                case ApiType.ActApi:
                    FindContactsAndAttachEmailAsAct(email);
                    break;
                case ApiType.Kapi:
                    FindContactsAndAttachEmailAsKapi(email);
                    break;
            }
        }

        public void AttachIncomingEmail(EmailMessage email)
        {
            switch (_config.ApiSettings.ApiType)
            {
                case ApiType.ActApi:
                    FindSenderAndAttachEmail(email);
                    break;
                case ApiType.Kapi:
                    // The single sender is wrapped in a one-item list so it can go through the
                    // same address lookup used for recipients.
                    FindContactsAndAttachEmailAsKapi(email, new List<string>() { email.Sender }, true);
                    break;
            }
        }

        /// <summary>
        /// Looks up the sender of an incoming email and attaches the email to the matching contacts
        /// </summary>
        /// <param name="email"></param>
        private void FindSenderAndAttachEmail(EmailMessage email)
        {
            var exclusionField = "";
            var exclusionValue = "";

            Logger.Instance.Log("Email " + email.Subject);
            // When exclusion is disabled both strings stay empty, and BuildFilterCriteria then
            // adds no exclusion clause.
            if (GlobalPreferences.EnabledExclusionField)
            {
                exclusionField = GlobalPreferences.ExclusionFieldName;
                exclusionValue = GlobalPreferences.ExclusionFieldValue;
            }

            Logger.Instance.Log("Sender " + email.Sender);
            // RecordToDatabaseUsers is passed as includeUsers; when it is false the filter also
            // requires RecType 'CO'.
            var fromList = LookupContactListByEmails(new List<string>() { email.Sender }, _config.RecordToDatabaseUsers, exclusionField, exclusionValue);

            // With no match, nothing is created rather than guessing which contact the email
            // belongs to.
            if (fromList == null || fromList.Count == 0)
            {
                Logger.Instance.Log("Not attaching.  No recipients found from filtering. We will not log to an ambiguous contact.");
                return;
            }

            AttachEmailToAct(email, fromList, true);
        }

        /// <summary>
        /// Looks up the recipients of an outgoing email and attaches the email to the matching contacts
        /// </summary>
        /// <param name="email"></param>
        private void FindContactsAndAttachEmailAsAct(EmailMessage email)
        {
            var exclusionField = "";
            var exclusionValue = "";

            Logger.Instance.Log("Email " + email.Subject);
            if (GlobalPreferences.EnabledExclusionField)
            {
                exclusionField = GlobalPreferences.ExclusionFieldName;
                exclusionValue = GlobalPreferences.ExclusionFieldValue;
            }

            Logger.Instance.Log("Match Record Fields");
            foreach (var field in email.Recipient)
            {
                Logger.Instance.Log(field);
            }

            // All recipients go into one query, so a single history record is linked to every
            // contact that matches any recipient.
            var selectedContacts = LookupContactListByEmails(email.Recipient, _config.RecordToDatabaseUsers, exclusionField, exclusionValue);

            if (selectedContacts == null || selectedContacts.Count == 0)
            {
                Logger.Instance.Log("Not attaching.  No recipients found from filtering. We will not log to an ambiguous contact.");
                return;
            }

            // attach to all the contacts that were found
            AttachEmailToAct(email, selectedContacts, false);
        }

        /// <summary>
        /// Attach email to History record in API (given each contact in selected contacts)
        /// </summary>
        /// <param name="email"></param>
        /// <param name="selectedContacts"></param>
        /// <param name="IsIncomingMessage"></param>
        public void AttachEmailToAct(EmailMessage email, List<Guid> selectedContacts, bool IsIncomingMessage)
        {
            Logger.Instance.Log(selectedContacts.Count + " selected contact count");
            var finalDetails = "";

            // Both body modes use the plain-text body, Subject mode stores "Subject:" plus the
            // subject, and SubjectAndAttachments leaves Details empty because the subject is
            // already in Regarding.
            if (_config.HistoryRecordingType == HistoryRecordingType.SubjectBodyAndAttachments)
            {
                finalDetails = email.PlainTextBody;
            }
            else if (_config.HistoryRecordingType == HistoryRecordingType.SubjectAndBody)
            {
                finalDetails = email.PlainTextBody;
            }
            else if (_config.HistoryRecordingType == HistoryRecordingType.Subject)
            {
                finalDetails = "Subject:" + email.Subject;
            }

            var history = new History
            {
                Contacts = new List<ContactLink>()
            };
            HistoryType historyType = null;

            // Incoming and outgoing emails get separate history type IDs from the configuration;
            // the looked-up type's ID is what the record stores.
            if (IsIncomingMessage)
            {
                historyType = Framework.GetHistoryTypeById(_config.IncomingHistoryType);
            }
            else
            {
                historyType = Framework.GetHistoryTypeById(_config.OutgoingHistoryType);
            }

            selectedContacts?.ForEach(x => history.Contacts.Add(new ContactLink { ID = x }));
            // Start and end are both the email date, so the history entry has zero duration.
            history.StartTime = email.EmailDate;
            history.EndTime = email.EmailDate;
            history.Regarding = email.Subject;
            history.HistoryTypeID = historyType.ID;
            history.Details = finalDetails;
            history.ManageUserID = Framework.CurrentUserID;
            history.CreateUserID = Framework.CurrentUserID;
            // The history is created before any attachment because the attachment call needs the
            // new record's ID.
            var act = Framework.CreateHistory(history, HistoryFormat.Text);
            Logger.Instance.Log("History Record for Email Complete");

            // add attachments to history event as required
            if (_config.HistoryRecordingType == HistoryRecordingType.SubjectBodyAndAttachments ||
                _config.HistoryRecordingType == HistoryRecordingType.SubjectAndAttachments)
            {
                // Attachments are added only in the two modes that include attachments; the file
                // name comes from the cleaned subject.
                var attachmentName = CleanFileName(email.Subject);
                Framework.CreateAttachmentForHistory(act.ID, email.EmailBytes, attachmentName);
                Logger.Instance.Log("Email Attachment complete");
            }
        }

        /// <summary>
        /// Cleans the file name for attachments (RFC822 versions) in Act!
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string CleanFileName(string fileName)
        {
            // The pattern is anchored and case-sensitive, and it removes a single prefix only;
            // "RE: x" is left unchanged.
            var returnValue = Regex.Replace(fileName, @"^(re:|fw:|fwd:)", "");

            // Example: "re: Report." becomes " Report." after the regex, "Report." after Trim()
            // and "Report" after trimming dots.
            returnValue = returnValue.Trim().Trim('.');

            // Names longer than 255 characters are cut to their first 255 characters.
            if (returnValue.Length > 255)
            {
                // Act! has a limit of 255 for some reason. 
                returnValue = returnValue.Substring(0, 255);
            }

            return returnValue;
        }

        /// <summary>
        /// Return a list of client Ids based on the emails found
        /// </summary>
        /// <param name="lstRecipients"></param>
        /// <param name="includeUsers"></param>
        /// <returns></returns>
        public List<Guid> LookupContactListByEmails(List<string> lstRecipients, bool includeUsers, string exclusionField, string exclusionValue)
        {
            try
            {
                // All() is also true for an empty list, so an empty or all-blank address list
                // returns no IDs without querying. This guarantees BuildFilterCriteria receives at
                // least one address and so produces a non-empty criteria list.
                if (lstRecipients.All(string.IsNullOrEmpty))
                {
                    return new List<Guid>();
                }

                var criteria = new List<FilterCriteria>();

                BuildFilterCriteria(lstRecipients, includeUsers, criteria, exclusionField, exclusionValue);
                // Only the contact IDs are kept from the returned records.
                return Framework.GetContacts(criteria).Select(x => x.ID).ToList();
            }
            catch (System.Exception ex)
            {
                // Any exception whose message contains "Not Found" is treated as zero matches;
                // every other exception propagates.
                if (ex.Message.Contains("Not Found")) // API error if there are no records to find. Just return empty list here
                {
                    return new List<Guid>();
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Fills criteria in order: an OR group of address matches, then an optional exclusion
        /// test, then an optional record-type restriction. It relies on the caller having passed at
        /// least one non-empty address, because it indexes criteria[0].
        /// </summary>
        private void BuildFilterCriteria(List<string> lstRecipients, bool includeUsers, List<FilterCriteria> criteria, string exclusionField, string exclusionValue)
        {
            foreach (var email in lstRecipients)
            {
                if (!string.IsNullOrEmpty(email))
                {
                    var escapedEmail = email.Replace("'", "''");

                    // find all the fields in the settings for email types. 
                    criteria.Add(new FilterCriteria { FieldName = "Email", Operator = Operator.EqualTo, Value = "'" + escapedEmail + "'", AndOr = AndOr.Or, CaseInsensitiveSearch = true });
                    criteria.Add(new FilterCriteria { FieldName = "Email2", Operator = Operator.EqualTo, Value = "'" + escapedEmail + "'", AndOr = AndOr.Or, CaseInsensitiveSearch = true });
                    criteria.Add(new FilterCriteria { FieldName = "Email3", Operator = Operator.EqualTo, Value = "'" + escapedEmail + "'", AndOr = AndOr.Or, CaseInsensitiveSearch = true });

                    // additional email fields
                    foreach (var field in ContactFields.Where(x => x.Type == FieldType.Email && x.IsCustom == true).ToList())
                    {
                        // Every custom field of email type adds one more OR criterion per address,
                        // so the count is addresses times (3 + custom email fields).
                        criteria.Add(new FilterCriteria
                        {
                            FieldName = field.Name,
                            Operator = Operator.EqualTo,
                            Value = "'" + escapedEmail + "'",
                            AndOr = AndOr.Or,
                            IsCustomField = field.IsCustom,
                            CaseInsensitiveSearch = true
                        });
                    }
                }
            }

            // build exclusion field for advanced filtering if exists
            if (!string.IsNullOrEmpty(exclusionField))
            {
                // check if the rule exists, or are we gonna hit an exception?
                var field = ContactFields.FirstOrDefault(x => x.DisplayName.ToLower() == exclusionField.ToLower());

                // An exclusion field name that matches no contact field display name, compared
                // case-insensitively, aborts the lookup with an exception.
                if (field == null)
                {
                    throw new Exception("Rule Set does not exist with the configured email filter field:" + exclusionField);
                }

                // This brackets the address group and clears the connector on its last criterion
                // before the NotEqualTo test is appended.
                criteria[0].LeftBracket = "(";
                criteria[criteria.Count -1].RightBracket = ")";
                criteria[criteria.Count - 1].AndOr = AndOr.Blank; // set the last item
                criteria.Add(new FilterCriteria
                {
                    FieldName = field.Name,
                    Operator = Operator.NotEqualTo,
                    Value = "'" + exclusionValue?.Replace("'", "''") + "'",
                    AndOr = AndOr.Blank,
                    IsCustomField = field.IsCustom,
                    CaseInsensitiveSearch = true
                });

            }

            // These brackets wrap everything built so far. With one address, no custom email
            // fields and an exclusion, the result is ((Email OR Email2 OR Email3) exclusion),
            // because the first criterion ends up with "((" and the exclusion criterion gets ")".
            criteria[0].LeftBracket += "(";
            criteria[criteria.Count - 1].RightBracket += ")";
            // When includeUsers is false, a RecType equal to 'CO' criterion is appended after this
            // outer group.
            criteria[criteria.Count - 1].AndOr = AndOr.Blank;

            // lookup users in the database if configured
            if (includeUsers == false)
            {
                // only happens if we're not letting the program see the users
                criteria.Add(new FilterCriteria { FieldName = "RecType", Operator = Operator.EqualTo, Value = "'CO'", AndOr = AndOr.Blank, IsCustomField = false, CaseInsensitiveSearch = false });
            }
        }
        #endregion
    }
}
