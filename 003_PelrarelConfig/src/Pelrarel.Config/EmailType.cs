/*
 * Declares four option enums whose members get implicit integer values from zero in declaration
 * order, so reordering or inserting members changes any stored numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Pelrarel.Config
{
    public enum OAuthType
    {
        Office365,
        Google
    }

    public enum EmailType
    {
        IMAP,
        Microsoft,
        /// <summary>
        /// Google is 2 here but 1 in OAuthType, so the two enums don't convert by number.
        /// </summary>
        Google
    }

    public enum HistoryRecordingType
    {
        None,
        Subject,
        SubjectAndBody,
        SubjectBodyAndAttachments,
        SubjectAndAttachments
    }

    public enum ApiType
    {
        ActApi,
        Kapi
    }
}
