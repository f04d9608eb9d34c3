/*
 * Wraps the Google Calendar API for one target calendar. ConnectAsync authorizes and builds the
 * service held in a GoogleCalendarSession, and every later call takes that session. PullAsync and
 * ListActiveIdsAsync page through Events.List until no page token remains. InsertAsync and
 * UpdateAsync write a snapshot built by ToEvent, and DeleteAsync removes an event. Results are
 * turned into ExternalEvent values whose times are converted to UTC. An expired sync token is
 * reported as SyncTokenExpiredException instead of a raw API error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Models;

namespace OutlookGoogleCalendarSync.Services
{
    /// <summary>A connected calendar service plus the id of the target Google Calendar.</summary>
    internal sealed class GoogleCalendarSession : IDisposable
    {
        public GoogleCalendarSession(CalendarService service, string calendarId)
        {
            Service = service;
            CalendarId = calendarId;
        }

        public CalendarService Service { get; }

        public string CalendarId { get; }

        /// <summary>
        /// The session owns the service, so disposing the session ends it and the session must not
        /// be used afterwards.
        /// </summary>
        public void Dispose()
        {
            Service.Dispose();
        }
    }

    /// <summary>
    /// Reads and writes one Google calendar for the sync. Every call takes the session that
    /// ConnectAsync returned.
    /// </summary>
    internal sealed class GoogleCalendarClient
    {
        /// <summary>
        /// Signs in as Google.Apis.Auth does: a token stored by an earlier sign-in is used, and
        /// only without one is the browser opened for the user's consent.
        /// </summary>
        public async Task<GoogleCalendarSession> ConnectAsync(SyncSettings settings,
                                                              CancellationToken cancellationToken)
        {
            // The token is kept in files under AppPaths.GoogleTokenFolder under the key "user";
            // the true argument makes FileDataStore use that folder as a full path. Only the
            // Calendar scope is requested.
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                                       new ClientSecrets
                                       {
                                           ClientId = settings.GoogleClientId,
                                           ClientSecret = settings.GoogleClientSecret
                                       },
                                       new[] { CalendarService.Scope.Calendar },
                                       "user",
                                       cancellationToken,
                                       new FileDataStore(AppPaths.GoogleTokenFolder, true))
                                   .ConfigureAwait(false);
            // Passing the credential as HttpClientInitializer makes each request carry its access
            // token.
            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "OutlookGoogleCalendarSync"
            });
            return new GoogleCalendarSession(service, settings.CalendarId);
        }

        /// <summary>
        /// Without a token, every event in the window; with one, only what changed since it was
        /// issued, deletions included.
        /// </summary>
        public async Task<GooglePullResult> PullAsync(GoogleCalendarSession session,
                                                      string syncToken,
                                                      DateTime windowStartUtc,
                                                      DateTime windowEndUtc,
                                                      CancellationToken cancellationToken)
        {
            // Collects events from every page into one result.
            var result = new GooglePullResult();
            string pageToken = null;
            do
            {
                var request = session.Service.Events.List(session.CalendarId);
                // With ShowDeleted, cancelled events come back as items with status "cancelled",
                // which ToExternal marks as IsDeleted.
                request.ShowDeleted = true;
                request.PageToken = pageToken;
                // The time bounds apply only to the full pull; a request that carries a sync token
                // sends no window.
                if (string.IsNullOrEmpty(syncToken))
                {
                    request.TimeMin = windowStartUtc;
                    request.TimeMax = windowEndUtc;
                }
                else
                {
                    request.SyncToken = syncToken;
                }

                Events page;
                try
                {
                    page = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (GoogleApiException exception) when (exception.HttpStatusCode == HttpStatusCode.Gone)
                {
                    // HTTP 410 Gone becomes SyncTokenExpiredException, so callers can tell an
                    // expired token apart from other failures; every other exception passes
                    // through unchanged.
                    throw new SyncTokenExpiredException();
                }

                // A page may have no Items list, which counts as zero events.
                foreach (var item in page.Items ?? new List<Event>())
                {
                    result.Events.Add(ToExternal(item));
                }
                pageToken = page.NextPageToken;
                // This is overwritten on every page, so the value returned is the one from the
                // last page.
                result.NextSyncToken = page.NextSyncToken;
            }
            while (!string.IsNullOrEmpty(pageToken));
            return result;
        }

        public async Task<HashSet<string>> ListActiveIdsAsync(GoogleCalendarSession session,
                                                              DateTime fromUtc,
                                                              DateTime toUtc,
                                                              CancellationToken cancellationToken)
        {
            // The ordinal comparer matches ids exactly and case-sensitively.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            string pageToken = null;
            do
            {
                var request = session.Service.Events.List(session.CalendarId);
                request.TimeMin = fromUtc;
                request.TimeMax = toUtc;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                foreach (var item in page.Items ?? new List<Event>())
                {
                    // Cancelled items are skipped, so the set holds only events still active in
                    // the range.
                    if (item.Status != "cancelled") { ids.Add(item.Id); }
                }
                pageToken = page.NextPageToken;
            }
            while (!string.IsNullOrEmpty(pageToken));
            return ids;
        }

        public async Task<ExternalEvent> InsertAsync(GoogleCalendarSession session,
                                                     CalendarEventSnapshot snapshot,
                                                     CancellationToken cancellationToken)
        {
            // Returns the event as Google stored it, including the Id it assigned and its Updated
            // time.
            var saved = await session.Service.Events.Insert(ToEvent(snapshot), session.CalendarId)
                                     .ExecuteAsync(cancellationToken)
                                     .ConfigureAwait(false);
            return ToExternal(saved);
        }

        public async Task<ExternalEvent> UpdateAsync(GoogleCalendarSession session,
                                                     string googleEventId,
                                                     CalendarEventSnapshot snapshot,
                                                     CancellationToken cancellationToken)
        {
            // Update replaces the whole event with the output of ToEvent, so fields ToEvent does
            // not set are not kept from the stored event.
            var saved = await session.Service.Events.Update(ToEvent(snapshot), session.CalendarId, googleEventId)
                                     .ExecuteAsync(cancellationToken)
                                     .ConfigureAwait(false);
            return ToExternal(saved);
        }

        public Task DeleteAsync(GoogleCalendarSession session,
                                string googleEventId,
                                CancellationToken cancellationToken)
        {
            // Returns the API task directly, without ConfigureAwait, so it completes on whatever
            // context the caller awaits it on.
            return session.Service.Events.Delete(session.CalendarId, googleEventId)
                          .ExecuteAsync(cancellationToken);
        }

        private static Event ToEvent(CalendarEventSnapshot snapshot)
        {
            // Only DateTime is set on Start and End, never Date, so every event this client writes
            // is a timed event.
            return new Event
            {
                Summary = snapshot.Subject,
                Location = snapshot.Location,
                Description = snapshot.Body,
                Start = new EventDateTime { DateTime = snapshot.StartUtc },
                End = new EventDateTime { DateTime = snapshot.EndUtc }
            };
        }

        private static ExternalEvent ToExternal(Event item)
        {
            return new ExternalEvent
            {
                Id = item.Id,
                Summary = item.Summary,
                Location = item.Location,
                Description = item.Description,
                StartUtc = ToUtc(item.Start),
                EndUtc = ToUtc(item.End),
                UpdatedUtc = item.Updated?.ToUniversalTime(),
                IsDeleted = item.Status == "cancelled",
                EventType = item.EventType
            };
        }

        /// <summary>
        /// An all-day event carries only a date ("2024-03-01"), taken as local midnight, the way
        /// Outlook holds all-day appointments.
        /// </summary>
        private static DateTime? ToUtc(EventDateTime time)
        {
            // A missing start or end yields null instead of throwing.
            if (time == null) { return null; }
            if (time.DateTime.HasValue) { return time.DateTime.Value.ToUniversalTime(); }
            DateTime date;
            // With AssumeLocal the date becomes local midnight before conversion. In a UTC+3 zone,
            // for example, midnight becomes 21:00 UTC on the previous day. Text that does not
            // match yyyy-MM-dd falls through to null.
            if (DateTime.TryParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.AssumeLocal, out date))
            {
                return date.ToUniversalTime();
            }
            return null;
        }
    }

    /// <summary>The Google sync token has expired.</summary>
    internal sealed class SyncTokenExpiredException : Exception
    {
        public SyncTokenExpiredException()
            : base("Google senkron belirtecinin süresi doldu.")
        {
        }
    }
}
