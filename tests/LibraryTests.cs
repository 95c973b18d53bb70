/*
 * xUnit tests that drive the factories, cache, settings and interval types with connection
 * settings read through Settings<string>. Every test needs the LDAP and WebDAV services those
 * settings name, serving the fixed data whose subjects, names and times the asserts expect. Each
 * instance builds its own factories and sets the LDAP filter before a test runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using ExchangeProbe.Entities;
using ExchangeProbe.Entities.Factories;
using Xunit;

namespace ExchangeProbe.Tests
{
    // The library as a caller uses it, with the settings of Web.config.
    public class LibraryTests
    {
        private ResourceFactory         m_Resources = new ResourceFactory(Settings<string>.GetValue("LDAP_URI"), Settings<string>.GetValue("LDAP_Path"));
        private CalendarEntryFactory    m_Entries = new CalendarEntryFactory(Settings<string>.GetValue("WebDAV_URL"), Settings<string>.GetValue("WebDAV_Path"));

        public LibraryTests()
        {
            m_Resources.SearchCriteria = Settings<string>.GetValue("LDAP_Filter");
        }

        /// <summary>
        /// Writes an expected time as a day of the month fixed here and an hour in UTC, then
        /// converts it to local time to match the values the asserts compare; Utc(2, 22) is 22:00
        /// UTC on the 2nd.
        /// </summary>
        private static DateTime Utc(int day, int hour)
        {
            return new DateTime(2026, 3, day, hour, 0, 0, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Sets the mailbox on the shared factory, so a later Search in the same test keeps using
        /// the last mailbox set.
        /// </summary>
        private List<CalendarEntry> EntriesOf(string mailbox)
        {
            m_Entries.ResourceName = mailbox;
            return m_Entries.Search();
        }

        [Fact]
        public void GetStatusGivesEachRoomItsCurrentBooking()
        {
            // Half past nine UTC on the 2nd lies only inside Aspen's Budget review, so the other
            // rooms have no current entry.
            List<Resource>          rooms = m_Resources.GetStatus(m_Entries, Utc(2, 9).AddMinutes(30));

            Assert.Equal(new[] { "aspen@example.local", "birch@example.local", "cedar@example.local" }, rooms.Select(room => room.Name));
            Assert.Equal(new[] { "Aspen Room", "Birch Room", "Cedar Room" }, rooms.Select(room => room.DisplayName));
            Assert.Equal(new Guid("872af432-9817-096f-118f-ee922d9b2bde"), rooms[0].PrimaryKey);
            Assert.Equal(new[] { "Budget review" }, rooms[0].CalendarEntries.Select(entry => entry.Subject));
            Assert.Empty(rooms[1].CalendarEntries);
            Assert.Empty(rooms[2].CalendarEntries);
        }

        [Fact]
        public void SearchGivesAllBookingsButCancelledAndRecurringMasters()
        {
            List<CalendarEntry>     entries = EntriesOf("aspen@example.local");

            Assert.Equal(new[] { "Budget review", "Night deployment", "Retrospective" }, entries.Select(entry => entry.Subject));
            Assert.Equal("Eva Novak", entries[0].Organizer);
            Assert.Equal(Utc(2, 22), entries[1].Interval.Beginning);
            Assert.Equal(Utc(3, 2), entries[1].Interval.End);
            // The window from 10:00 to 23:00 on the 2nd catches Budget review, which began before
            // it, and Night deployment, which runs past its end, so entries that only overlap the
            // window are returned.
            Assert.Equal(new[] { "Budget review", "Night deployment" }, m_Entries.Search(Utc(2, 10), Utc(2, 23)).Select(entry => entry.Subject));
            Assert.Empty(EntriesOf("nobody@example.local"));
            // A path of only /exchange leaves no mailbox segment in the request URL, and the
            // failed request surfaces as a WebException.
            Assert.Throws<WebException>(() => new CalendarEntryFactory(Settings<string>.GetValue("WebDAV_URL"), "/exchange").Search());
        }

        [Fact]
        public void RegistrationKeyDecryptsTheEncryptedDate()
        {
            DateTime                date = new DateTime(2008, 1, 1);

            Assert.Equal(date, RegistrationKey.Decrypt(RegistrationKey.Encrypt(date)));
        }

        [Fact]
        public void EntityCacheKeepsSavedEntitiesUntilFlushed()
        {
            EntityCache<Guid, Resource>     cache = new EntityCache<Guid, Resource>();
            List<Resource>                  rooms = m_Resources.Search();

            cache.Save(rooms);
            Assert.Same(rooms[1], cache[rooms[1].PrimaryKey]);
            Assert.Equal(rooms.Count, cache.Load().Count);
            cache.Flush();
            Assert.False(cache.IsValid);
        }

        [Fact]
        public void SettingsRefuseMissingAndUnconvertibleValues()
        {
            Assert.Throws<ConfigurationErrorsException>(() => Settings<string>.GetValue("Missing"));
            Assert.Throws<ConfigurationErrorsException>(() => Settings<int>.GetValue("WebDAV_URL"));
            Assert.Null(Settings<string>.GetValue("Missing", true));
        }

        [Fact]
        public void IntervalsRefuseAnEndBeforeTheBeginningAndClipToTheirHost()
        {
            CalendarEntry           training = EntriesOf("birch@example.local").Single(entry => entry.Subject == "Sales training");
            // The training runs into the 5th until 17:00 UTC; clipped to that day, the start comes
            // from the host interval and the end from the booking.
            TimeInterval            aligned = training.GetAlignedInterval(new TimeInterval(Utc(5, 0), Utc(6, 0)));

            Assert.Throws<InvalidOperationException>(() => new TimeInterval(Utc(6, 0), Utc(5, 0)));
            Assert.Equal(Utc(5, 0), aligned.Beginning);
            Assert.Equal(Utc(5, 17), aligned.End);
        }
    }
}
