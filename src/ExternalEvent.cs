using System;

namespace OutlookGoogleCalendarSync.Models
{
    /// <summary>A Google Calendar event as the sync sees it. A deletion may come without times.</summary>
    internal sealed class ExternalEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public DateTime? StartUtc { get; set; }

        public DateTime? EndUtc { get; set; }

        public DateTime? UpdatedUtc { get; set; }

        public bool IsDeleted { get; set; }

        public string EventType { get; set; }
    }
}
