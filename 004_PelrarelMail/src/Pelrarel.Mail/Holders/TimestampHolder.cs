/*
 * Wraps a single TimestampedValue in a Payload property, which starts out null.
 */
using Pelrarel.Mail.Timestamps;

namespace Pelrarel.Mail.Holders
{
    internal class TimestampHolder
    {
        public TimestampedValue Payload { get; set; }
    }
}
