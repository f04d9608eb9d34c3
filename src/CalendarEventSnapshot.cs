using System;

namespace OutlookGoogleCalendarSync.Models
{
    /// <summary>What a sync run needs of one Outlook appointment, read on the UI thread.</summary>
    internal sealed class CalendarEventSnapshot
    {
        public string EntryId { get; set; }

        public string GlobalId { get; set; }

        /// <summary>The Google id stamped on the item, or null when it has none yet.</summary>
        public string GoogleEventId { get; set; }

        public string Subject { get; set; }

        public string Location { get; set; }

        public string Body { get; set; }

        public DateTime StartUtc { get; set; }

        public DateTime EndUtc { get; set; }

        public DateTime LastModifiedUtc { get; set; }

        public DateTime CreatedUtc { get; set; }

        public bool IsMeeting { get; set; }

        public bool IsRecurring { get; set; }
    }
}
