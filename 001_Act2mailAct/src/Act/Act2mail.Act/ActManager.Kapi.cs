using AWAI.Framework;
using AWAI.Framework.Classes;
using EVLEVAN.Logging;
using Pelrarel.Shared.Dto;
using System.Collections.Generic;

namespace Pelrarel.Act
{
    public partial class ActManager
    {
        /// <summary>
        /// The CRM framework of the account: Act! or Kupid
        /// </summary>
        private AWAIFramework Framework => _awaiFramework ?? _kapiFramework;

        /// <summary>
        /// Contact fields of the account's CRM
        /// </summary>
        private IEnumerable<Field> ContactFields => (IEnumerable<Field>)ContactFieldNamesAct ?? ContactFieldNamesKapi;

        /// <summary>
        /// Looks up the Kupid contacts matching the addresses (the recipients of an outgoing email, or the sender of an incoming one) and attaches the email to them
        /// </summary>
        /// <param name="email"></param>
        /// <param name="addresses">Addresses to match, the recipients when null</param>
        /// <param name="isIncomingMessage"></param>
        private void FindContactsAndAttachEmailAsKapi(EmailMessage email, List<string> addresses = null, bool isIncomingMessage = false)
        {
            var exclusion = GlobalPreferences.EnabledExclusionField;

            Logger.Instance.Log("Email " + email.Subject);
            // With the exclusion field off, an empty name and value are passed, so no contact is
            // excluded.
            var selectedContacts = LookupContactListByEmails(addresses ?? email.Recipient, _config.RecordToDatabaseUsers,
                exclusion ? GlobalPreferences.ExclusionFieldName : "", exclusion ? GlobalPreferences.ExclusionFieldValue : "");

            // An empty match attaches nothing and is not an error.
            if (selectedContacts.Count == 0)
            {
                Logger.Instance.Log("Not attaching.  No Kupid contacts found from filtering.");
                return;
            }

            AttachEmailToAct(email, selectedContacts, isIncomingMessage);
        }
    }
}
