/*
 * Records the send and receive time of one ping, and its round-trip time counts as zero until a
 * reply is marked received.
 */
#define DEBUG
#define TRACE_CONSOLE
namespace CyviTia.Phone.Net
{
    using System;

    internal class RoundTrip : IComparable<RoundTrip>
    {
        public DateTime sendDate;
        public DateTime receiveDate;
        public bool received = false;

        public TimeSpan Time
        {
            get
            {
                if (received)
                    return receiveDate - sendDate;
                else
                    return TimeSpan.FromMilliseconds(0);
            }
        }

        #region IComparable<RoundTrip> Members

        public int CompareTo(RoundTrip other)
        {
            // The millisecond difference is truncated to int, so round trips less than 1 ms apart
            // compare as equal.
            return (int)(this.Time.TotalMilliseconds - other.Time.TotalMilliseconds);
        }

        /// <summary>
        /// Returns ticks as a decimal, and a lost ping gives 0.
        /// </summary>
        public static decimal Selector(RoundTrip rt)
        {
            return rt.Time.Ticks;
        }

        public override string ToString()
        {
            if (received)
                return Time.Ticks.ToString();
            else
                return "null";
        }
        #endregion
    }
}
