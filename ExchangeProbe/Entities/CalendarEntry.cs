/*
 * Immutable calendar appointment holding a time interval plus subject, description and organizer
 * text, with a helper that clips its interval to a host interval.
 */
using System;

namespace ExchangeProbe.Entities
{
	[Serializable]
	public class CalendarEntry : Entity
	{

        // Instance Variables

		private TimeInterval			m_Interval;
		private string					m_Subject;
		private string					m_Description;
		private string					m_Organizer;

        // Constructors

		internal CalendarEntry(TimeInterval interval,
                             string subject, 
                             string description, 
                             string organizer)
		{
            // Only the interval is checked; subject, description and organizer may be null.
            CheckReferences(interval);
			
			m_Interval = interval;
            m_Subject = subject;
            m_Description = description;
            m_Organizer = organizer;
		}

        // Methods

        public TimeInterval Interval
        {
            get { return m_Interval; }
        }

        public string Subject
        {
            get { return m_Subject; }
        }

        public string Description
        {
            get { return m_Description; }
        }

        public string Organizer
        {
            get { return m_Organizer; }
        }

        /// <summary>
        /// Clips the entry by taking the later beginning and the earlier end: an 08:00–10:00 entry
        /// in a 09:00–17:00 host gives 09:00–10:00. If the two intervals do not overlap, the
        /// beginning ends up after the end and the TimeInterval constructor throws
        /// InvalidOperationException.
        /// </summary>
        public TimeInterval GetAlignedInterval(TimeInterval hostInterval)
        {
            DateTime        beginning = m_Interval.Beginning < hostInterval.Beginning ?
                                                hostInterval.Beginning :
                                                m_Interval.Beginning;
            DateTime        end = m_Interval.End > hostInterval.End ?
                                                hostInterval.End :
                                                m_Interval.End;

            return new TimeInterval(beginning, end);
        }
    }
}
