// Part of the Google Calendar stand-in (see CalendarService.cs): the server's side.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    /// <summary>
    /// One calendar in a JSON file { "Items": [events] }, read anew for each request. A sync token
    /// is the time it was issued: it returns the events whose Updated time is later.
    /// </summary>
    internal sealed class CalendarServer
    {
        private const int PageSize = 250;
        private readonly string _file;

        public CalendarServer(string file)
        {
            // A missing GOOGLE_CALENDAR_FILE fails here, when CalendarService is built; Google's
            // client library reads no environment variable.
            _file = file ?? throw new InvalidOperationException("GOOGLE_CALENDAR_FILE is not set.");
        }

        public Events List(EventsResource.ListRequest request)
        {
            var issued = DateTime.UtcNow;
            IEnumerable<Event> found = Load();
            if (request.SyncToken != null)
            {
                long ticks;
                if (!long.TryParse(request.SyncToken, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) ||
                    ticks > issued.Ticks)
                {
                    throw Error(HttpStatusCode.Gone, "Sync token is no longer valid, a full sync is required.");
                }
                // With a sync token, TimeMin, TimeMax and ShowDeleted are not applied here, and
                // cancelled events come back too. Google's API also returns deleted events in an
                // incremental sync, but it does not accept timeMin or timeMax together with a sync
                // token.
                found = found.Where(item => item.Updated > new DateTime(ticks, DateTimeKind.Utc));
            }
            else
            {
                found = found.Where(item => (request.ShowDeleted ?? false) || item.Status != "cancelled")
                             .Where(item => request.TimeMin == null || Time(item.End) > request.TimeMin.Value.ToUniversalTime())
                             .Where(item => request.TimeMax == null || Time(item.Start) < request.TimeMax.Value.ToUniversalTime());
            }

            var all = found.ToList();
            // Page and sync tokens here are decimal numbers: an item offset and the issue time's
            // ticks. Google's are opaque strings.
            var offset = request.PageToken == null ? 0 : int.Parse(request.PageToken, CultureInfo.InvariantCulture);
            var last = offset + PageSize >= all.Count;
            return new Events
            {
                Items = all.Skip(offset).Take(PageSize).ToList(),
                NextPageToken = last ? null : (offset + PageSize).ToString(CultureInfo.InvariantCulture),
                NextSyncToken = last ? issued.Ticks.ToString(CultureInfo.InvariantCulture) : null
            };
        }

        public Event Insert(Event body)
        {
            var items = Load();
            var created = Copy(body);
            created.Id = Guid.NewGuid().ToString("N");
            created.Status = "confirmed";
            created.EventType = "default";
            created.Updated = DateTime.UtcNow;
            items.Add(created);
            Save(items);
            return Copy(created);
        }

        public Event Update(string eventId, Event body)
        {
            var items = Load();
            var stored = Live(items, eventId);
            var updated = Copy(body);
            updated.Id = stored.Id;
            updated.Status = "confirmed";
            updated.EventType = stored.EventType;
            updated.Updated = DateTime.UtcNow;
            items[items.IndexOf(stored)] = updated;
            Save(items);
            return Copy(updated);
        }

        public string Delete(string eventId)
        {
            var items = Load();
            var stored = Live(items, eventId);
            stored.Status = "cancelled";
            stored.Updated = DateTime.UtcNow;
            Save(items);
            return string.Empty;
        }

        /// <summary>Google answers 404 for an unknown id and 410 for a deleted one.</summary>
        private static Event Live(List<Event> items, string eventId)
        {
            var stored = items.FirstOrDefault(item => item.Id == eventId);
            if (stored == null) { throw Error(HttpStatusCode.NotFound, "Not Found"); }
            if (stored.Status == "cancelled") { throw Error(HttpStatusCode.Gone, "Resource has been deleted"); }
            return stored;
        }

        private static DateTime Time(EventDateTime time)
        {
            return time.DateTime?.ToUniversalTime() ??
                   DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)
                           .ToUniversalTime();
        }

        /// <summary>Seeded events without an id get one, as if inserted.</summary>
        private List<Event> Load()
        {
            if (!File.Exists(_file)) { return new List<Event>(); }
            var items = JsonConvert.DeserializeObject<Events>(File.ReadAllText(_file))?.Items?.ToList() ?? new List<Event>();
            var seeded = items.Where(item => item.Id == null).ToList();
            foreach (var item in seeded)
            {
                item.Id = Guid.NewGuid().ToString("N");
                item.Status = item.Status ?? "confirmed";
                item.EventType = item.EventType ?? "default";
                item.Updated = item.Updated ?? DateTime.UtcNow;
            }
            if (seeded.Count > 0) { Save(items); }
            return items;
        }

        private void Save(List<Event> items)
        {
            File.WriteAllText(_file, JsonConvert.SerializeObject(new Events { Items = items }, Formatting.Indented));
        }

        private static Event Copy(Event item)
        {
            return JsonConvert.DeserializeObject<Event>(JsonConvert.SerializeObject(item));
        }

        private static GoogleApiException Error(HttpStatusCode status, string message)
        {
            return new GoogleApiException("calendar", message) { HttpStatusCode = status };
        }
    }
}
