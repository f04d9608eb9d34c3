using System;

namespace OutlookGoogleCalendarSync.Models
{
    /// <summary>One row of the EventLink table: a Google event and the Outlook item it is kept in step with.</summary>
    internal sealed class EventLink
    {
        public string GoogleEventId { get; set; }

        public string OutlookEntryId { get; set; }

        public string OutlookGlobalId { get; set; }

        public DateTime StartUtc { get; set; }

        public DateTime EndUtc { get; set; }

        public DateTime? GoogleUpdatedUtc { get; set; }

        public DateTime? OutlookModifiedUtc { get; set; }

        public string ContentHash { get; set; }

        public DateTime LastSyncedUtc { get; set; }
    }
}
