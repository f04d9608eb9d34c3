using System;
using Google.Apis.Calendar.v3;

namespace OutlookGoogleCalendarSync.Services
{
    /// <summary>A connected calendar service plus the id of the target Google Calendar.</summary>
    internal sealed class GoogleCalendarSession : IDisposable
    {
        /// <summary>
        /// The session takes ownership of service and disposes it with itself.
        /// </summary>
        public GoogleCalendarSession(CalendarService service, string calendarId)
        {
            Service = service;
            CalendarId = calendarId;
        }

        public CalendarService Service { get; }

        public string CalendarId { get; }

        public void Dispose()
        {
            // Throws NullReferenceException if the session was built with a null service.
            Service.Dispose();
        }
    }

    /// <summary>The Google sync token has expired.</summary>
    internal sealed class SyncTokenExpiredException : Exception
    {
        /// <summary>
        /// Carries no token or inner error; callers must treat the stored token as unusable.
        /// </summary>
        public SyncTokenExpiredException()
            : base("Google senkron belirtecinin süresi doldu.")
        {
        }
    }
}
