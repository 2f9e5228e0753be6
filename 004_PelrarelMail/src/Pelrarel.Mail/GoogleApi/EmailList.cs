/*
 * Holds a list of message id entries, each carrying only an Id string; the constructor starts the
 * list empty rather than null.
 */
using System.Collections.Generic;

namespace Pelrarel.Mail.GoogleApi
{
    public class EmailList
    {
        public List<GoogleEmailId> Messages { get; set; }

        public EmailList()
        {
            Messages = new List<GoogleEmailId>();
        }
    }

    public class GoogleEmailId
    {
        public string Id { get; set; }
    }
}
