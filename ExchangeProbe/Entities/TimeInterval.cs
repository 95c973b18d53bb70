/*
 * Immutable span between two DateTime values; the constructor rejects a beginning after the end,
 * while equal values give a zero-length interval.
 */
using System;

namespace ExchangeProbe.Entities
{
    public class TimeInterval
    {
        private DateTime          m_Beginning;
        private DateTime          m_End;

        public TimeInterval(DateTime beginning, DateTime end)
		{
            CheckDates(beginning, end);

			m_Beginning = beginning;
			m_End = end;
		}

        public DateTime Beginning
        {
            get { return m_Beginning; }
        }

        public DateTime End
        {
            get { return m_End; }
        }

        /// <summary>
        /// End minus beginning: 09:00 to 10:30 gives 1 hour 30 minutes.
        /// </summary>
        public TimeSpan Span
        {
            get { return m_End.Subtract(m_Beginning); }
        }

        private void CheckDates(DateTime beginning, DateTime end)
        {
            // Check the dates.

            if (beginning > end)
            {
                throw new InvalidOperationException("<Beginning> time can't be greater " +
                                                     "than <End> time");
            }
        }
    }
}
