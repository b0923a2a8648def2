/*
 * Checks that calendar events are imported into TaskProcessing rows and that an edited task title
 * is pushed back to its event. Events go into the calendar store through EventsResource.Store.
 * GoogleImportService reads them for a date range and reports to a ProgressControl. Tasks() then
 * reads the stored rows back from the "projects" database so the tests can check them.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Models.Editables;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web;
using Elvavex.Web.Models;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace Elvavex.ProjectsLib.Tests;

public class GoogleImportTests
{
    const string Calendar = "YOUR_CALENDAR_ID@group.calendar.google.com";

    /// <summary>
    /// Builds a timed event whose end is the start plus the given hours, so 1.5 from 9:00 ends at
    /// 10:30 and is expected back as a Time of 1.5.
    /// </summary>
    static Event Event(string id, string title, DateTime start, double hours, string? colour = null) => new Event
    {
        Id = id, Summary = title, ColorId = colour,
        Start = new EventDateTime { DateTimeDateTimeOffset = start },
        End = new EventDateTime { DateTimeDateTimeOffset = start.AddHours(hours) }
    };

    /// <summary>
    /// Builds an all-day event that carries only yyyy-MM-dd dates, from the day to the next day,
    /// with no time of day.
    /// </summary>
    static Event AllDay(string id, string title, DateTime day) => new Event
    {
        Id = id, Summary = title, Start = new EventDateTime { Date = $"{day:yyyy-MM-dd}" }, End = new EventDateTime { Date = $"{day.AddDays(1):yyyy-MM-dd}" }
    };

    /// <summary>
    /// Opens a new context on each call and orders by Date, so list indices follow the events'
    /// calendar order.
    /// </summary>
    static List<TaskProcessing> Tasks()
    {
        using var db = RepositoryDbContext.Create("projects");
        return db.Set<TaskProcessing>().OrderBy(it => it.Date).ToList();
    }

    [Fact]
    public async Task Import_stores_known_users_events_month_by_month_and_a_second_import_updates_them()
    {
        await using var host = await TestHost.StartAsync();
        var events = new List<Event>
        {
            Event("a", "Jana - web", new DateTime(2025, 1, 5, 9, 0, 0), 1.5),
            Event("b", "Petr volno", new DateTime(2025, 1, 20, 8, 0, 0), 8),
            Event("c", "Kárel schůzka", new DateTime(2025, 2, 10, 8, 0, 0), 2, "3"),
            Event("d", "Neznámý úkol", new DateTime(2025, 2, 12, 10, 0, 0), 1),
            Event("e", "Petr - kód", new DateTime(2025, 2, 20, 8, 0, 0), 2),
            Event("f", "Kárel - oprava", new DateTime(2025, 3, 31, 8, 0, 0), 3),
            Event("g", null!, new DateTime(2025, 3, 3, 9, 0, 0), 1),
            AllDay("h", "Jana dovolená", new DateTime(2025, 3, 10)),
            AllDay("i", "Státní svátek", new DateTime(2025, 4, 18)),
        };
        EventsResource.Store(Calendar, events);
        var service = host.Get<GoogleImportService>();
        var progress = new ProgressControl();

        // The range from 1 January to 1 May covers every event above, the latest being the all-day
        // one on 18 April.
        await service.ImportGoogleTasks(progress, new DateTime(2025, 1, 1), new DateTime(2025, 5, 1));

        // Only events a, e and f become tasks, each with its user id. The other six leave no row:
        // the coloured one, the one with a null title, both all-day ones and two more.
        Assert.Equal(new (string, DateTime?, decimal?, string, string)[]
        {
            ("Jana - web", new DateTime(2025, 1, 5, 9, 0, 0), 1.5m, "a", "jana.novakova"),
            ("Petr - kód", new DateTime(2025, 2, 20, 8, 0, 0), 2m, "e", "petr.svoboda"),
            ("Kárel - oprava", new DateTime(2025, 3, 31, 8, 0, 0), 3m, "f", "karel.dvorak"),
        }, Tasks().Select(it => (it.Title, it.Date, it.Time, it.GoogleId, it.UserId)));
        // The unknown-user message carries the event's date and its title lowercased with the
        // diacritics removed.
        Assert.Contains("Unknown user for 12.02.2025 10:00 : neznamy ukol", progress.Messages);
        // The next-to-last message reports the same count of 3 new events as the rows stored
        // above.
        Assert.StartsWith("Nalezeno 3 nových událostí", progress.Messages[^2]);
        Assert.Equal("Completed.", progress.Messages[^1]);
        Assert.True(progress.Finished);

        // Event a now runs from 9:00 to 12:00 under a new title, and the second import should
        // update its row in place: the count stays 3 and Time becomes 3.
        events[0].Summary = "Jana - web a e-shop";
        events[0].End!.DateTimeDateTimeOffset = new DateTime(2025, 1, 5, 12, 0, 0);
        EventsResource.Store(Calendar, events);
        await service.ImportGoogleTasks(new ProgressControl(), new DateTime(2025, 1, 1), new DateTime(2025, 5, 1));

        var tasks = Tasks();
        Assert.Equal(3, tasks.Count);
        Assert.Equal(("Jana - web a e-shop", 3m), (tasks[0].Title, tasks[0].Time!.Value));
    }

    [Fact]
    public async Task Saving_a_calendar_task_through_its_form_pushes_its_new_title_to_the_event()
    {
        await using var host = await TestHost.StartAsync();
        EventsResource.Store(Calendar, [Event("a", "Jana - web", new DateTime(2025, 1, 5, 9, 0, 0), 1)]);
        var task = new TaskProcessing { Title = "Jana - web a e-shop", GoogleId = "a", Date = new DateTime(2025, 1, 5) };

        // Saving through the form updates the event whose Id matches the task's GoogleId and also
        // stores the task, so exactly one event and one row remain.
        await new TaskProcessingEditables().Save(new EditableContext { Target = task });

        Assert.Equal("Jana - web a e-shop", Assert.Single(EventsResource.Load(Calendar)).Summary);
        Assert.Equal(task.Title, Assert.Single(Tasks()).Title);
    }
}
