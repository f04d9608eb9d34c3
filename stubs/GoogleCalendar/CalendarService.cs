// Stand-in for Google.Apis.Calendar.v3 (not served here) and for the Google Calendar server behind
// it. Requests are answered from a JSON file that GOOGLE_CALENDAR_FILE names, so a try can seed
// events, change one between runs as another device would (setting its Updated time), and read the
// result. Any credential is taken.
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : IDisposable
    {
        public CalendarService(BaseClientService.Initializer initializer)
        {
            // The initializer and its credential are ignored here, while Google's service uses
            // them to authorize requests.
            Events = new EventsResource(new CalendarServer(Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_FILE")));
        }

        public EventsResource Events { get; }

        public void Dispose()
        {
        }

        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }
    }

    public class EventsResource
    {
        private readonly CalendarServer _server;

        internal EventsResource(CalendarServer server)
        {
            _server = server;
        }

        /// <summary>
        /// calendarId is ignored in all four requests, which all reach the one file. Google sends
        /// each request to the named calendar.
        /// </summary>
        public ListRequest List(string calendarId)
        {
            return new ListRequest(_server);
        }

        public InsertRequest Insert(Event body, string calendarId)
        {
            return new InsertRequest(() => _server.Insert(body));
        }

        public UpdateRequest Update(Event body, string calendarId, string eventId)
        {
            return new UpdateRequest(() => _server.Update(eventId, body));
        }

        public DeleteRequest Delete(string calendarId, string eventId)
        {
            return new DeleteRequest(() => _server.Delete(eventId));
        }

        public class ListRequest
        {
            private readonly CalendarServer _server;

            internal ListRequest(CalendarServer server)
            {
                _server = server;
            }

            public bool? ShowDeleted { get; set; }

            public string PageToken { get; set; }

            public string SyncToken { get; set; }

            public DateTime? TimeMin { get; set; }

            public DateTime? TimeMax { get; set; }

            public Task<Events> ExecuteAsync(CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(_server.List(this));
            }
        }

        public class InsertRequest : Request<Event>
        {
            internal InsertRequest(Func<Event> send) : base(send)
            {
            }
        }

        public class UpdateRequest : Request<Event>
        {
            internal UpdateRequest(Func<Event> send) : base(send)
            {
            }
        }

        public class DeleteRequest : Request<string>
        {
            internal DeleteRequest(Func<string> send) : base(send)
            {
            }
        }

        public abstract class Request<T>
        {
            private readonly Func<T> _send;

            internal Request(Func<T> send)
            {
                _send = send;
            }

            public Task<T> ExecuteAsync(CancellationToken cancellationToken)
            {
                // Runs the call synchronously and checks the token only before it, whereas
                // Google's sends an HTTP request the token can cancel.
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(_send());
            }
        }
    }
}
