/*
 * Drives Default.aspx over HTTP as a browser would. Each test starts from the GET made in the
 * constructor. Post replays the page's hidden fields and shown date along with the fields a test
 * adds, then replaces m_Page with the answer. ShownDate, Headers and Rows read the page back
 * through regexes. Each step of a test starts from the page the last one returned, so their order
 * matters, and the site must be running at c_Url.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ExchangeProbe.Tests
{
    // The page as a browser uses it: each postback sends back the hidden fields,
    // the date box and the clicked image button's .x/.y.
    public class PageTests
    {
        private const string    c_Url = "http://127.0.0.1:8080/Default.aspx";
        private string          m_Page;

        public PageTests()
        {
            m_Page = Encoding.UTF8.GetString(new WebClient().DownloadData(c_Url));
        }

        /// <summary>
        /// Hidden fields from the last page go in first, then the shown date, then the given name
        /// and value pairs, which may overwrite either; the fields must come in pairs.
        /// </summary>
        private void Post(params string[] fields)
        {
            NameValueCollection     form = new NameValueCollection();

            foreach (Match hidden in Regex.Matches(m_Page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                form[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            }
            form["calendar$textboxDate"] = ShownDate;
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            m_Page = Encoding.UTF8.GetString(new WebClient().UploadValues(c_Url, form));
        }

        private void Click(string button)
        {
            // An image button posts its click point as name.x and name.y, and ASP.NET takes that
            // pair as the click whatever the coordinates.
            Post("calendar$" + button + ".x", "5", "calendar$" + button + ".y", "5");
        }

        private void TypeDate(string date)
        {
            // Naming the date box as __EVENTTARGET posts the form as if the box's change had
            // triggered the postback.
            Post("__EVENTTARGET", "calendar$textboxDate", "calendar$textboxDate", date);
        }

        private string ShownDate
        {
            // Reads the first text input whose value attribute comes first, taken to be the date
            // box.
            get { return WebUtility.HtmlDecode(Regex.Match(m_Page, "<input type=\"text\" value=\"([^\"]*)\"").Groups[1].Value); }
        }

        private List<string> Find(string pattern, string text)
        {
            List<string>            found = new List<string>();

            foreach (Match match in Regex.Matches(text, pattern, RegexOptions.Singleline))
            {
                found.Add(WebUtility.HtmlDecode(match.Groups[1].Value));
            }
            return found;
        }

        private List<string> Headers
        {
            get { return Find("labelTimeLine[^>]*>([^<]*)<", m_Page); }
        }

        // Each room's row as "name: tooltip of each booking block | ...".
        private List<string> Rows
        {
            get
            {
                List<string>        rows = new List<string>();

                // The lazy match stops at the row's first </tr>, and each booking block's alt text
                // is its tooltip.
                foreach (Match row in Regex.Matches(m_Page, "<td class=\"resource\">([^<]*)</td>(.*?)</tr>", RegexOptions.Singleline))
                {
                    rows.Add(row.Groups[1].Value + ": " + string.Join(" | ", Find("class=\"event\"[^>]*alt=\"([^\"]*)\"", row.Groups[2].Value)));
                }
                return rows;
            }
        }

        [Fact]
        public void DayViewShowsRoomsWithTheirBookingsOfTheTypedDate()
        {
            TypeDate("02/03/2026");

            Assert.Equal(new[] { "08:00", "09:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00", "16:00", "17:00" }, Headers);
            Assert.Equal(new[] {
                "Aspen Room: Budget review\n09:00 - 10:30\nMeeting organizer: Eva Novak | Budget review\n09:00 - 10:30\nMeeting organizer: Eva Novak",
                "Birch Room: Interview\n14:00 - 15:00\nMeeting organizer: Jana Kral",
                "Cedar Room: " }, Rows);
        }

        [Fact]
        public void WeekViewShowsTheWeekAndSwitchesBack()
        {
            TypeDate("04/03/2026");
            Click("buttonView");

            // Typing the 4th gives the headers of its Monday-to-Friday week; Sales training covers
            // the 3rd to the 5th, and its tooltip, with full dates, appears three times.
            Assert.Equal(new[] { "MONDAY 2.3.", "TUESDAY 3.3.", "WEDNESDAY 4.3.", "THURSDAY 5.3.", "FRIDAY 6.3." }, Headers);
            Assert.Equal(new[] {
                "Aspen Room: Budget review\n09:00 - 10:30\nMeeting organizer: Eva Novak | Retrospective\n15:00 - 16:00\nMeeting organizer: Karel Mares",
                "Birch Room: Interview\n14:00 - 15:00\nMeeting organizer: Jana Kral | "
                    + string.Join(" | ", Enumerable.Repeat("Sales training\n03/03/2026 09:00 - 05/03/2026 17:00\nMeeting organizer: Petr Dvorak", 3)),
                "Cedar Room: Design workshop\n10:00 - 12:00\nMeeting organizer: Karel Mares | Lunch talk\n12:00 - 13:00\nMeeting organizer: Jana Kral" }, Rows);

            Click("buttonView");
            Assert.Equal("08:00", Headers[0]);
        }

        [Fact]
        public void ButtonsAndCalendarMoveTheDate()
        {
            TypeDate("02/03/2026");
            Click("buttonRight");
            Assert.Equal("03/03/2026", ShownDate);
            Click("buttonLeft");
            Assert.Equal("02/03/2026", ShownDate);

            Click("buttonView");
            Click("buttonRight");
            // In the week view the arrows move seven days, from the 2nd to the 9th.
            Assert.Equal("09/03/2026", ShownDate);
            Click("buttonLeft");
            Assert.Equal("02/03/2026", ShownDate);

            TypeDate("31/02/2026");
            Assert.Contains("Please enter a valid date.", m_Page);
            // The invalid date leaves the page on the week view of the date it showed before.
            Assert.Equal("MONDAY 2.3.", Headers[0]);

            Click("buttonToday");
            // The / in this format is the current culture's date separator, so the check matches
            // the page's dd/MM/yyyy text only where that separator is /.
            Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), ShownDate);

            Click("buttonCalendar");
            // Each day link of the calendar posts back a count of days from the start of 2000,
            // which is how the expected date is rebuilt below.
            string                  day = Find("__doPostBack\\('calendar\\$dateSelector','(\\d+)'\\)", m_Page)[10];
            Post("__EVENTTARGET", "calendar$dateSelector", "__EVENTARGUMENT", day);
            Assert.Equal(new DateTime(2000, 1, 1).AddDays(int.Parse(day)).ToString("dd/MM/yyyy"), ShownDate);
        }

        [Fact]
        public void ExpiredRegistrationKeyOffersNoBooking()
        {
            Assert.Equal(3, Rows.Count);
            // Runs on the constructor's GET alone, with no postback.
            Assert.DoesNotContain("btnMakeReservation", m_Page);
        }
    }
}
