// Stand-in for Google.Apis.Calendar.v3 (not served here): the data classes, with the names and
// shapes of Google's and only the fields the add-in uses.
using System;
using System.Collections.Generic;

namespace Google.Apis.Calendar.v3.Data
{
    public class Event
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }

        public EventDateTime Start { get; set; }

        public EventDateTime End { get; set; }

        public DateTime? Updated { get; set; }

        /// <summary>"confirmed", or "cancelled" once deleted.</summary>
        public string Status { get; set; }

        public string EventType { get; set; }
    }

    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }

        /// <summary>For all-day events only, as "yyyy-MM-dd".</summary>
        public string Date { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }

        public string NextPageToken { get; set; }

        public string NextSyncToken { get; set; }
    }
}
