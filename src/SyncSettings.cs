using System;

namespace OutlookGoogleCalendarSync.Models
{
    internal sealed class SyncSettings
    {
        public int PastDays { get; set; } = 30;

        public int FutureDays { get; set; } = 90;

        /// <summary>Zero turns the automatic sync off.</summary>
        public int SyncIntervalMinutes { get; set; }

        public bool ImportChoiceMade { get; set; }

        public bool ImportExistingOutlook { get; set; }

        /// <summary>When the import question was answered; appointments created later are sent either way.</summary>
        public DateTime? ImportChoiceUtc { get; set; }

        public string GoogleClientId { get; set; }

        public string GoogleClientSecret { get; set; }

        public string CalendarId { get; set; } = "primary";

        /// <summary>Where the newest version number is read from, as plain text; empty turns the check off.</summary>
        public string UpdateUrl { get; set; }
    }
}
