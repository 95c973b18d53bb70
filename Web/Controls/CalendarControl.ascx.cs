/*
 * Renders a resource-booking calendar as a user control, in either a one-day view of hourly cells
 * or a week view of one cell per day. The selected date and the view type live in ViewState, and
 * the button and validator handlers wired in Page_Load change them during postback. OnPreRender
 * then reads them, builds the timeline, loads the resources and their calendar entries for the
 * visible interval, and binds three nested repeaters: resources, then timeline cells, then
 * entries. Entries are placed in each cell by scaling minutes to pixels. In day view, clicking a
 * cell returns an iCalendar file for a half-hour booking.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.Profile;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Globalization;
using ExchangeProbe;
using ExchangeProbe.Entities;
using ExchangeProbe.Entities.Factories;

public partial class Controls_CalendarControl : System.Web.UI.UserControl
{
    #region Classes

    /// <summary>
    /// One timeline cell: a date and its header text, plus the kind of view it was built for, which
    /// decides the time span the cell covers.
    /// </summary>
    protected class TimelineItem
    {
        public TimelineItem(DateTime date, string description, ViewType type)
        {
            m_Date = date;
            m_Description = description;
            m_Type = type;
        }

        private ViewType m_Type;

        private DateTime m_Date;
        public DateTime Date
        {
            get { return m_Date; }
        }

        private string m_Description;
        public string Description
        {
            get { return m_Description; }
        }

        /// <summary>
        /// A week cell starts at DayStartHour of its day. A day cell starts at its own hour,
        /// because GetDay already adds the hour to m_Date.
        /// </summary>
        public DateTime Beginning
        {
            get
            {
                switch (m_Type)
                {
                    case ViewType.Week:
                        return m_Date.AddHours(Settings<int>.GetValue("DayStartHour"));
                    default:
                        return m_Date;
                }
            }
        }

        /// <summary>
        /// A day cell covers one hour. A week cell ends at DayEndHour, so with hours 8 and 18 it
        /// spans 600 minutes. This span is the divisor in every pixel calculation below.
        /// </summary>
        public DateTime End
        {
            get
            {
                switch (m_Type)
                {
                    case ViewType.Day:
                        return m_Date.AddHours(1.0);
                    case ViewType.Week:
                        return m_Date.AddHours(Settings<int>.GetValue("DayEndHour"));
                    default:
                        return m_Date;
                }
            }
        }

        public TimeInterval Interval
        {
            get { return new TimeInterval(Beginning, End); }
        }
    }

    #endregion

    #region Enums

    public enum ViewType
    {
        Week,
        Day
    }

    #endregion

    /// <summary>
    /// Falls back to today and Day view when nothing has been stored yet, as on the first request.
    /// </summary>
    public DateTime SelectedDate
    {
        get
        {
            if (ViewState["SelectedDate"] != null)
                return (DateTime)ViewState["SelectedDate"];
            return DateTime.Today;
        }
        set { ViewState["SelectedDate"] = value; }
    }

    public ViewType Type
    {
        get
        {
            if (ViewState["ViewType"] != null)
                return (ViewType)ViewState["ViewType"];
            return ViewType.Day;
        }
        set { ViewState["ViewType"] = value; }
    }

    protected int CellWidth
    {
        get
        {
            switch (Type)
            {
                case ViewType.Week:
                    return Settings<int>.GetValue("WeekCellWidth");
                default:
                    return Settings<int>.GetValue("DayCellWidth");
            }
        }
    }

    /// <summary>
    /// Number of days one step moves; used by the left and right buttons and to size the selected
    /// interval.
    /// </summary>
    protected int DaysInterval
    {
        get
        {
            switch (Type)
            {
                case ViewType.Week:
                    return 7;
                case ViewType.Day:
                default:
                    return 1;
            }
        }
    }

    protected int m_CalendarWidth;
    protected List<Resource> m_Resources;
    protected List<TimelineItem> m_TimeLine;
    protected bool m_Validated = false;

    #region Helper methods

    /// <summary>
    /// Gives the offset of a weekday from the culture's first day, in 0..6. With Monday (1) as
    /// start, Wednesday (3) gives 2 and Sunday (0) gives 0+7-1 = 6.
    /// </summary>
    private int GetCorrectedDayOfWeek(DayOfWeek dayOfWeek, DayOfWeek startDayOfWeek)
    {
        int day = (int)dayOfWeek;
        int startDay = (int)startDayOfWeek;
        return (day >= startDay) ? day - startDay : day + 7 - startDay;
    }

    private DateTime GetWeekBeginning(DateTime date)
    {
        date = date.Date;
        DayOfWeek startDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        int dayOfWeekCorrected = GetCorrectedDayOfWeek(date.DayOfWeek, startDayOfWeek);

        // The second call always returns 0, so this steps back by the offset alone, e.g. a
        // Wednesday goes back 2 days to Monday.
        date = date.AddDays(-1 * (dayOfWeekCorrected - GetCorrectedDayOfWeek(startDayOfWeek, startDayOfWeek)));
        return date;
    }

    /// <summary>
    /// Day view gives [date, date+1 day), using the time part of SelectedDate as stored. Week view
    /// gives seven days from the culture's week start.
    /// </summary>
    private TimeInterval GetSelectedInterval()
    {
        DateTime start = SelectedDate;
        DateTime end = SelectedDate;

        switch (Type)
        {
            default:
                end = start.AddDays(DaysInterval);
                break;
            case ViewType.Week:
                {
                    start = GetWeekBeginning(start);
                    end = start.AddDays(DaysInterval);
                    break;
                }
        }
        return new TimeInterval(start, end);
    }

    private List<TimelineItem> GetWeek(DateTime date)
    {
        List<TimelineItem> timeLine = new List<TimelineItem>();
        // WeekDaysDisplay can be fewer than seven, e.g. 5 to hide a weekend, while the queried
        // interval still spans seven days.
        int countOfDays = Settings<int>.GetValue("WeekDaysDisplay");
        date = GetWeekBeginning(date);

        for (int i = 0; i < countOfDays; i++)
        {
            DateTime itemDate = date.AddDays(i);
            TimelineItem item = new TimelineItem(itemDate, itemDate.ToString("dddd d.M.").ToUpper(), ViewType.Week);
            timeLine.Add(item);
        }

        return timeLine;
    }

    private List<TimelineItem> GetDay(DateTime date, int startHour, int endHour)
    {
        List<TimelineItem> timeLine = new List<TimelineItem>();

        date = date.Date.AddHours(startHour);

        // One cell per whole hour: start 8 and end 17 give nine cells, 8:00 through 16:00. If end
        // is not after start, the list is empty.
        for (double i = 0; i < endHour - startHour; i++)
        {
            DateTime itemDate = date.AddHours(i);
            TimelineItem item = new TimelineItem(itemDate, itemDate.ToString("t"), ViewType.Day);
            timeLine.Add(item);
        }

        return timeLine;
    }

    private void UpdateTextbox()
    {
        textboxDate.Text = SelectedDate.ToString("d");
    }

    private void SetTexts()
    {
        switch (Type)
        {
            case ViewType.Day:
                buttonLeft.AlternateText = "Previous day";
                buttonRight.AlternateText = "Next day";
                buttonView.AlternateText = "Switch to week view";
                buttonView.ImageUrl = "~/Images/Week.gif";
                break;
            case ViewType.Week:
                buttonLeft.AlternateText = "Previous week";
                buttonRight.AlternateText = "Next week";
                buttonView.AlternateText = "Switch to day view";
                buttonView.ImageUrl = "~/Images/Day.gif";
                break;
        }
    }

    /// <summary>
    /// Must run before FillCalendar, because the resource repeater's handler binds each row's cells
    /// to m_TimeLine.
    /// </summary>
    private void FillTimeline()
    {
        DateTime start = GetSelectedInterval().Beginning;

        switch (Type)
        {
            case ViewType.Day:
                {
                    int dayStart = Settings<int>.GetValue("DayStartHour");
                    int dayEnd = Settings<int>.GetValue("DayEndHour");
                    m_TimeLine = GetDay(start, dayStart, dayEnd);
                    break;
                }
            case ViewType.Week:
                m_TimeLine = GetWeek(start);
                break;
        }

        if (m_TimeLine != null)
        {
            repeaterTimelineHeader.DataSource = m_TimeLine;
            repeaterTimelineHeader.DataBind();
        }
    }

    private void FillCalendar(DateTime startDate, DateTime endDate)
    {
        CalendarEntryFactory calendarEntryFactory = new CalendarEntryFactory(
            Settings<string>.GetValue("WebDAV_URL"),
            Settings<string>.GetValue("WebDAV_Path")
                );
        ResourceFactory resourceFactory = new ResourceFactory(
            Settings<string>.GetValue("LDAP_URI"),
            Settings<string>.GetValue("LDAP_Path")
                );
        resourceFactory.SearchCriteria = Settings<string>.GetValue("LDAP_Filter");
        // Loads the resources from the directory settings together with their entries between
        // startDate and endDate, read through the WebDAV-based entry factory.
        m_Resources = resourceFactory.SearchWithCalendarEntries(calendarEntryFactory, startDate, endDate);

        if (Settings<bool>.GetValue("ShowDebugInfo"))
        {
            debugInfo.Visible = true;
            repeaterDebug.DataSource = m_Resources;
            repeaterDebug.DataBind();
        }

        repeaterResources.DataSource = m_Resources;
        repeaterResources.ItemDataBound += new RepeaterItemEventHandler(repeaterResources_ItemDataBound);
        repeaterResources.DataBind();
    }

    /// <summary>
    /// Keeps entries that overlap the cell: they start inside it, end inside it, or enclose it. For
    /// a 10:00–11:00 cell, 9:30–10:15, 10:45–12:00 and 9:00–12:00 all match, while 11:00–12:00 does
    /// not.
    /// </summary>
    private List<CalendarEntry> GetEvents(Resource resource, TimelineItem time)
    {
        List<CalendarEntry> entries = new List<CalendarEntry>();

        foreach (CalendarEntry entry in resource.CalendarEntries)
        {
            if ((entry.Interval.Beginning >= time.Beginning && entry.Interval.Beginning < time.End) ||
                (entry.Interval.End <= time.End && entry.Interval.End > time.Beginning) ||
                (entry.Interval.Beginning <= time.Beginning && entry.Interval.End > time.End)
                )
                entries.Add(entry);
        }

        return entries;
    }

    protected void MakeReservation(object sender, ImageClickEventArgs e)
    {
        ImageButton imgButton = sender as ImageButton;

        if (imgButton != null)
        {
            // The "hour" attribute holds a DateTime written with ToString() during binding and is
            // parsed back here with the current culture.
            DateTime eventDate = DateTime.Parse(imgButton.Attributes["hour"]);
            int halfHoursPerCell = 2;

            // Maps the click's x pixel to a half-hour slot. With a 100px cell, a click at x=60
            // gives 120/100 = 1.2, floored to 1, so the start is 30 minutes past the cell's hour.
            double mouseAbscissa = e.X * halfHoursPerCell;
            int intervalsCount = (int)Math.Floor(mouseAbscissa / imgButton.Width.Value);
            eventDate = eventDate.AddMinutes(intervalsCount * 30);

             // Replaces the page output with a downloadable .ics file.
             Response.Clear();
            Response.ContentType = "text/calendar";
            Response.AppendHeader("Content-Disposition", "attachment; filename=reservation.ics");

        string body = @"BEGIN:VCALENDAR
PRODID:-//Microsoft Corporation//Outlook 11.0 MIMEDIR//EN
VERSION:2.0
METHOD:PUBLISH
BEGIN:VEVENT
LOCATION:{0}
ATTENDEE;CN=""{0}"";CUTYPE=RESOURCE;ROLE=NON-PARTICIPANT;RSVP=TRUE:MAILTO:{1}
DTSTAMP:{2}
DTSTART:{3}
DTEND:{4}
SUMMARY:
UID:{5}
END:VEVENT
END:VCALENDAR";

            // Placeholders: {0} resource display name, {1} resource mail name, {2} now, {3}/{4}
            // start and start+30 minutes, all in UTC basic format, {5} a fresh UID.
            Response.Write(string.Format(
                body,
                imgButton.Attributes["resourceName"],
                imgButton.Attributes["resource"],
                DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"),
                eventDate.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"),
                eventDate.ToUniversalTime().AddMinutes(30).ToString("yyyyMMddTHHmmssZ"),
                Guid.NewGuid().ToString())
                );
            Response.Flush();
            // Ends the request so the normal page markup is not appended to the file.
            Response.End();
        }
    }
    #endregion

    #region Event Handlers
    protected override void OnPreRender(EventArgs e)
    {
        // The textbox is refreshed only on first load or after a passing validation. After a
        // failed validation it keeps the rejected text, which the validator writes back.
        if ((m_Validated && Page.IsValid) || !Page.IsPostBack)
            UpdateTextbox();
        SetTexts();
        TimeInterval interval = GetSelectedInterval();
        // Attached before FillTimeline binds the header, so that today's header gets highlighted.
        repeaterTimelineHeader.ItemDataBound += new RepeaterItemEventHandler(repeaterTimelineHeader_ItemDataBound);
        FillTimeline();
        FillCalendar(interval.Beginning, interval.End);

        base.OnPreRender(e);
    }

    /// <summary>
    /// Handlers are wired on every request; postback events fire after Load, so they change
    /// SelectedDate and Type before OnPreRender renders them.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        m_CalendarWidth = Settings<int>.GetValue("CalendarWidth");
        dateValidator.ServerValidate += new ServerValidateEventHandler(dateValidator_ServerValidate);
        dateSelector.SelectionChanged += new EventHandler(dateSelector_SelectionChanged);
        buttonCalendar.Click += new ImageClickEventHandler(buttonCalendar_Click);
        buttonToday.Click += new ImageClickEventHandler(buttonToday_Click);
        buttonLeft.Click += new ImageClickEventHandler(buttonLeft_Click);
        buttonRight.Click += new ImageClickEventHandler(buttonRight_Click);
        buttonView.Click += new ImageClickEventHandler(buttonView_Click);
    }

    private void buttonView_Click(object sender, ImageClickEventArgs e)
    {
        Type = (Type == ViewType.Day) ? ViewType.Week : ViewType.Day;
    }

    private void dateValidator_ServerValidate(object source, ServerValidateEventArgs args)
    {
        DateTime date;
        args.IsValid = DateTime.TryParse(args.Value, out date);
        // Tells OnPreRender that validation ran, so it may overwrite the textbox when the page is
        // valid.
        m_Validated = true;

        if (args.IsValid)
        {
            SelectedDate = date;
        }
        else
        {
            dateValidator.Visible = true;
            dateValidator.ErrorMessage = "Please enter a valid date.";
            textboxDate.Text = args.Value;
        }
    }

    private void dateSelector_SelectionChanged(object sender, EventArgs e)
    {
        SelectedDate = dateSelector.SelectedDate;
        dateSelector.Visible = false;
        UpdateTextbox();
    }

    private void buttonCalendar_Click(object sender, ImageClickEventArgs e)
    {
        // Shows or hides the date picker, pointing it at the current date when it opens.
        dateSelector.Visible = !dateSelector.Visible;
        dateSelector.SelectedDate = SelectedDate;
        dateSelector.VisibleDate = SelectedDate;
        UpdateTextbox();
    }

    private void buttonToday_Click(object sender, ImageClickEventArgs e)
    {
        SelectedDate = DateTime.Today;
        UpdateTextbox();
    }

    private void buttonLeft_Click(object sender, ImageClickEventArgs e)
    {
        // Moves one day or one week, depending on the view.
        SelectedDate = SelectedDate.AddDays(-DaysInterval);
        UpdateTextbox();
    }

    private void buttonRight_Click(object sender, ImageClickEventArgs e)
    {
        SelectedDate = SelectedDate.AddDays(DaysInterval);
        UpdateTextbox();
    }

    /// <summary>
    /// For each resource row, binds its inner cell repeater to the same timeline list, producing a
    /// resource-by-time grid.
    /// </summary>
    private void repeaterResources_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        Repeater r = e.Item.FindControl("repeaterTimelineBody") as Repeater;
        r.ItemDataBound += new RepeaterItemEventHandler(repeaterBody_ItemDataBound);
        r.DataSource = m_TimeLine;
        r.DataBind();
    }

    private void repeaterTimelineHeader_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        TimelineItem item = e.Item.DataItem as TimelineItem;
        // Only week headers are emphasised, and only the cell whose date is today.
        if (Type == ViewType.Week)
        {
            if (item != null && item.Date == DateTime.Today)
            {
                Label l = e.Item.FindControl("labelTimeLine") as Label;
                if (l != null)
                    l.CssClass = "headerMainBold";
            }
        }
    }

    private void repeaterBody_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        // Parent.Parent climbs from this cell item through the inner repeater to the resource row
        // item.
        Resource resource = ((RepeaterItem)e.Item.Parent.Parent).DataItem as Resource;
        TimelineItem time = e.Item.DataItem as TimelineItem;
        List<CalendarEntry> entries = GetEvents(resource, time);

        ImageButton btnReserve = e.Item.FindControl("btnMakeReservation") as ImageButton;
        // Booking is offered only in day view, and only while today is not later than the date
        // from RegistrationKey.Decrypt applied to the RegistrationKey setting.
        if (Type == ViewType.Day && btnReserve != null)
        {
            DateTime now = DateTime.Now;
            if (now.Date <= RegistrationKey.Decrypt(Settings<string>.GetValue("RegistrationKey")).Date)
            {
                btnReserve.ToolTip = "Book this resource";
                btnReserve.Width = Settings<int>.GetValue("DayCellWidth");
                btnReserve.Attributes.Add("hour", time.Beginning.ToString());
                btnReserve.Attributes.Add("resource", resource.Name);
                btnReserve.Attributes.Add("resourceName", resource.DisplayName);
            }
            else
            {
                btnReserve.Visible = false;
            }
        }
        else
        {
            btnReserve.Visible = false;
        }

        DateTime currentTime = DateTime.Now;
        Image actualTime = e.Item.FindControl("imageActualTime") as Image;
        // Shows the current-time marker only in the cell whose span contains now, including at its
        // end.
        actualTime.Visible = currentTime >= time.Beginning && currentTime <= time.End;

        Image imageBodyBackground = e.Item.FindControl("imageBodyBackground") as Image;
        imageBodyBackground.Width = CellWidth;
        switch (Type)
        {
            case ViewType.Day:
                {
                    // In day view every cell shares one date, so the whole row is shaded when the
                    // selected day is today.
                    if (currentTime.Date == time.Beginning.Date)
                        imageBodyBackground.ImageUrl = "~/Images/BgActiveDay.gif";
                    break;
                }
        }

        if (actualTime.Visible)
        {
            TimeSpan span = time.Interval.Span;
            // Offset of now inside the cell. With a 60-minute cell, CellWidth 120 and the time
            // 10:15 in a 10:00 cell, the marker sits 15*120/60 = 30px in.
            int pixelPosition = (int)Math.Floor(
                currentTime.Subtract(time.Beginning).TotalMinutes * CellWidth / span.TotalMinutes
                );
            actualTime.AlternateText = currentTime.ToString("f");
            CssStyleCollection attrib = actualTime.Style;
            attrib.Add("margin-left", pixelPosition.ToString() + "px");
        }

        Repeater r = e.Item.FindControl("repeaterEvents") as Repeater;
        r.ItemDataBound += new RepeaterItemEventHandler(repeaterEvents_ItemDataBound);
        r.DataSource = entries;
        r.DataBind();
    }

    private void repeaterEvents_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        CalendarEntry entry = e.Item.DataItem as CalendarEntry;
        // Reaches the timeline cell owning this entries repeater, the same way the body handler
        // reaches its resource.
        TimelineItem timeItem = ((RepeaterItem)e.Item.Parent.Parent).DataItem as TimelineItem;
        TimeSpan span = timeItem.Interval.Span;

        // Clips the entry to the cell, and the result is what gets drawn. Comparing its ends with
        // the entry's own ends below tells whether the entry starts or finishes inside this cell.
        TimeInterval aligned = entry.GetAlignedInterval(timeItem.Interval);

        int leftMargin, width;

        // Scaled like the time marker. In a 10:00–11:00 cell of 120px, an aligned 10:30–11:00
        // piece gives margin 60 and width 60.
        leftMargin = (int)Math.Floor(aligned.Beginning.Subtract(timeItem.Beginning).TotalMinutes * CellWidth / span.TotalMinutes);
        width = (int)Math.Floor(aligned.End.Subtract(aligned.Beginning).TotalMinutes * CellWidth / span.TotalMinutes);

        Image imageEvent = e.Item.FindControl("imageEvent") as Image;
        // A left border is drawn only where the entry really begins. When that is after the cell
        // start it is moved 1px right to clear the cell edge, and 1px of width is always given to
        // the border. In the example this gives margin 61 and width 58.
        if (aligned.Beginning == entry.Interval.Beginning)
        {
            if (aligned.Beginning > timeItem.Beginning)
            {
                leftMargin += 1;
                width -= 1;
            }
            width -= 1;
            imageEvent.Style["border-left"] = "solid 1px #000000";
        }

        // A right border is drawn where the entry ends and costs 1px. Otherwise the piece grows
        // 1px so it meets its continuation in the next cell, which takes the example width to 59.
        if (aligned.End == entry.Interval.End)
        {
            imageEvent.Style["border-right"] = "solid 1px #000000";
            width -= 1;
        }
        else
        {
            width += 1;
        }

        imageEvent.Style["border-bottom"] = "solid 1px #000000";
        imageEvent.Style["border-top"] = "solid 1px #000000";
        imageEvent.Style["margin-left"] = leftMargin.ToString() + "px";
        imageEvent.Style["width"] = width.ToString() + "px";
        // Entries spanning more than one calendar date show dates in the tooltip, others only
        // times.
        string format = ((entry.Interval.Beginning).Date != (entry.Interval.End).Date) ? "g" : "t";
        imageEvent.AlternateText =
            entry.Subject
            + "\n"
            + entry.Interval.Beginning.ToString(format)
            + " - "
            + entry.Interval.End.ToString(format)
            + "\n"
            + "Meeting organizer: "
            + entry.Organizer
        ;
    }
    #endregion
}
