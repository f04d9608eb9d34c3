using System.Collections.Generic;

namespace OutlookGoogleCalendarSync.Models
{
    internal sealed class GooglePullResult
    {
        public List<ExternalEvent> Events { get; } = new List<ExternalEvent>();

        public string NextSyncToken { get; set; }
    }
}
