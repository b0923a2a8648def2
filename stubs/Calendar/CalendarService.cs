// Replacement for Google.Apis.Calendar.v3 (not served by any registry): the calendar service and its
// events resource, with the members the plug-ins call, over a local store of events: one JSON file per
// calendar in CalendarService.StoreFolder. The Google server can't be had; no call leaves the machine.
using System.Net;
using System.Text.Json;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        /// <summary>The folder of the event store; by default "calendar" in the host's data folder.</summary>
        public static string? StoreFolder { get; set; }

        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public CalendarService(BaseClientService.Initializer initializer)
        {
            Initializer = initializer;
            Events = new EventsResource();
        }

        public BaseClientService.Initializer Initializer { get; }
        public EventsResource Events { get; }
    }

    public class EventsResource
    {
        private static readonly object storeLock = new();

        public ListRequest List(string calendarId) => new ListRequest(calendarId);

        public GetRequest Get(string calendarId, string eventId) => new GetRequest(calendarId, eventId);

        public UpdateRequest Update(Event body, string calendarId, string eventId) => new UpdateRequest(body, calendarId, eventId);

        public static string GetStorePath(string calendarId) =>
            Path.Combine(CalendarService.StoreFolder ?? Elvavex.Environment.Current.MapDataPath("calendar"), calendarId + ".json");

        public static List<Event> Load(string calendarId)
        {
            var path = GetStorePath(calendarId);
            lock (storeLock)
                return File.Exists(path) ? JsonSerializer.Deserialize<List<Event>>(File.ReadAllText(path))! : new List<Event>();
        }

        public static void Store(string calendarId, List<Event> events)
        {
            var path = GetStorePath(calendarId);
            lock (storeLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(events));
            }
        }

        private static Event find(List<Event> events, string eventId) =>
            events.FirstOrDefault(e => e.Id == eventId)
            ?? throw new GoogleApiException("calendar", $"Event {eventId} not found") { HttpStatusCode = HttpStatusCode.NotFound };

        public class ListRequest
        {
            public enum OrderByEnum { StartTime, Updated }

            public ListRequest(string calendarId) { CalendarId = calendarId; }

            public string CalendarId { get; }
            /// <summary>Lower bound of an event's end.</summary>
            public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
            /// <summary>Upper bound of an event's start.</summary>
            public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
            public bool? ShowDeleted { get; set; }
            /// <summary>
            /// SingleEvents is ignored here, so recurring events are never expanded. Google refuses
            /// ordering by StartTime unless SingleEvents is true, but this stub sorts by StartTime
            /// regardless.
            /// </summary>
            public bool? SingleEvents { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public int? MaxResults { get; set; }

            public Events Execute()
            {
                var items = Load(CalendarId)
                    .Where(e => ShowDeleted == true || e.Status != "cancelled")
                    .Where(e => TimeMinDateTimeOffset == null || at(e.End) > TimeMinDateTimeOffset)
                    .Where(e => TimeMaxDateTimeOffset == null || at(e.Start) < TimeMaxDateTimeOffset);
                // Ordering by Updated keeps the stored order, because these events carry no update
                // time. Google sorts that order by last modification.
                if (OrderBy == OrderByEnum.StartTime)
                    items = items.OrderBy(e => at(e.Start));
                // Only one page is returned, and there is no page token for further results as
                // Google gives.
                return new Events { Items = items.Take(MaxResults ?? 250).ToList() };
            }

            /// <summary>The time of a start or end; an all-day event's date counts from its midnight.</summary>
            private static DateTimeOffset? at(EventDateTime? time) =>
                time?.DateTimeDateTimeOffset ?? (time?.Date == null ? null : DateTimeOffset.Parse(time.Date));
        }

        public class GetRequest
        {
            private readonly string calendarId, eventId;

            public GetRequest(string calendarId, string eventId) { this.calendarId = calendarId; this.eventId = eventId; }

            public Task<Event> ExecuteAsync() => Task.FromResult(find(Load(calendarId), eventId));
        }

        public class UpdateRequest
        {
            private readonly Event body;
            private readonly string calendarId, eventId;

            public UpdateRequest(Event body, string calendarId, string eventId) { this.body = body; this.calendarId = calendarId; this.eventId = eventId; }

            public Task<Event> ExecuteAsync()
            {
                var events = Load(calendarId);
                // Google returns the event as its server stored it. This stub instead returns the
                // given body itself, with its Id set to eventId.
                events[events.IndexOf(find(events, eventId))] = body;
                body.Id = eventId;
                Store(calendarId, events);
                return Task.FromResult(body);
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Events
    {
        public IList<Event> Items { get; set; } = new List<Event>();
    }

    public class Event
    {
        public string? Id { get; set; }
        public string? Summary { get; set; }
        public string? ColorId { get; set; }
        public string? Status { get; set; }
        public EventDateTime? Start { get; set; }
        public EventDateTime? End { get; set; }
    }

    public class EventDateTime
    {
        public DateTimeOffset? DateTimeDateTimeOffset { get; set; }
        /// <summary>The date (yyyy-MM-dd) of an all-day event, which has no time.</summary>
        public string? Date { get; set; }
    }
}
