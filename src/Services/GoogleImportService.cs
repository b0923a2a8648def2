/*
 * Imports timed events from a Google Calendar into TaskProcessing rows of the "projects" database,
 * and can write an edited task title back to its event. ImportGoogleTasks reads the calendar in
 * windows of up to one month and attributes each event to a user by a keyword in its title. It
 * saves each event under its Google id, so a rerun updates rows instead of adding new ones.
 * CreateService and UpdateEvent build a CalendarService from credentials that getCredentialsAsync
 * loads once and keeps in static fields for later calls.
 */
using Elvavex.ProjectsLib.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;

namespace Elvavex.ProjectsLib.Services;

public class GoogleImportService
{
  static string[] Scopes = new string[] { CalendarService.Scope.CalendarReadonly };
  static string ApplicationName = "Elrotec Calendar stats";
  static string CalendarId = "YOUR_CALENDAR_ID@group.calendar.google.com";
  /// <summary>
  /// Keys are matched as substrings of the event title after it is lowercased and stripped of
  /// diacritics; the first key found in enumeration order decides the user id.
  /// </summary>
  static Dictionary<string, string> Users = new Dictionary<string, string>
    {
        { "jana", "jana.novakova" },
        { "petr", "petr.svoboda" },
        { "karel", "karel.dvorak" },
        { "kárel", "karel.dvorak" }
    };
  /// <summary>
  /// Selects the interactive OAuth flow with a local token store when true, or the embedded
  /// service-account key when false.
  /// </summary>
  static bool UsePersonalAccess = false;
  static ClientSecrets secrets = null;
  static GoogleCredential googleCredentials = null;
  static string credPath = null;

  public async Task ImportGoogleTasks(IProgressControl progress, DateTime? startDate = null, DateTime? endDate = null)
  {
    int index = 0;
    try
    {
      using (RepositoryDbContext ctx = RepositoryDbContext.Create("projects"))
      {
        if (startDate == null)
        {
          // Resumes from the latest stored task date, or one month back if there is none. The cap
          // below keeps the start at least a month back, so the last month is always read again.
          startDate = ctx.Set<TaskProcessing>().OrderByDescending(it => it.Date ?? DateTime.MinValue).FirstOrDefault()?.Date ?? DateTime.Now.AddMonths(-1);
          if (startDate > DateTime.Now.AddMonths(-1))
          {
            startDate = DateTime.Now.AddMonths(-1);
          }
        }
        var service = await CreateService();
        await progress?.LogMessage("Connecting to google...");
        DateTime firstStartDate = startDate.Value;
        DateTime stopDate = endDate ?? DateTime.Now;
        // Each window spans one month and is clipped to stopDate; for example, 10 Jan to 10 Feb
        // with a stop date of 25 Jan becomes 10 Jan to 25 Jan.
        endDate = startDate.Value.AddMonths(1);
        if (endDate > stopDate) endDate = stopDate;
        var totalDays = stopDate.Subtract(startDate.Value).TotalDays;
        int countTotal = 0;
        int countNew = 0;
        // The 1000 is only a starting total; it is replaced by the estimate computed inside the
        // loop.
        await progress?.Init(1000, 0);
        while (endDate <= stopDate)
        {
          // Kept so the code after the loop can tell whether any event moved startDate forward.
          DateTime? windowStartDate = startDate;
          EventsResource.ListRequest request = service.Events.List(CalendarId);
          request.TimeMinDateTimeOffset = startDate;
          request.TimeMaxDateTimeOffset = endDate;
          request.ShowDeleted = false;
          // SingleEvents expands recurring events into separate instances, which the API requires
          // for ordering by start time.
          request.SingleEvents = true;
          request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
          request.MaxResults = 1000;
          Events events = request.Execute();
          countTotal += events.Items.Count;
          foreach (var evt in events.Items)
          {
            await progress?.IncrementMain(1);
            index++;
            string eventTitle = StringHelper.RemoveDiacritics((evt.Summary ?? "").ToLower());
            string user = Users.Where(it => eventTitle.Contains(it.Key)).Select(it => it.Value).FirstOrDefault();
            if (user == null)
            {
              await (progress?.LogMessage(StringHelper.FormatWith("Unknown user for {0:dd.MM.yyyy HH:mm} : {1}", evt.Start.DateTimeDateTimeOffset, eventTitle)));
              continue;
            }

            // Days off are skipped when the title contains "volno" or the event has colour id "3",
            // and so are all-day events, which have no start time; such events are never saved or updated.
            if (eventTitle.Contains("volno") || evt.ColorId == "3" || evt.Start.DateTimeDateTimeOffset == null)
            {
              continue;
            }
            // Looking the row up by GoogleId makes a repeated import overwrite the existing row.
            var taskProcessing = ctx.Set<TaskProcessing>().Where(it => it.GoogleId == evt.Id).FirstOrDefault();
            // Time is the duration in hours; an event from 9:00 to 10:30 gives 1.5.
            decimal time = (decimal)evt.End.DateTimeDateTimeOffset.Value.Subtract(evt.Start.DateTimeDateTimeOffset.Value).TotalHours;
            if (taskProcessing == null)
            {
              countNew++;
              taskProcessing = new TaskProcessing() { Title = evt.Summary, GoogleId = evt.Id, Date = evt.Start.DateTimeDateTimeOffset.Value.LocalDateTime, Time = time, UserId = user };
            }
            taskProcessing.Title = evt.Summary;
            taskProcessing.Date = evt.Start.DateTimeDateTimeOffset.Value.LocalDateTime;
            taskProcessing.Time = time;
            taskProcessing.UserId = user;
            ctx.Save(taskProcessing);
            // The next window starts from the latest event start seen, not from the end of the
            // current window.
            if (evt.Start.DateTimeDateTimeOffset != null && (evt.Start.DateTimeDateTimeOffset.Value > startDate))
              startDate = evt.Start.DateTimeDateTimeOffset.Value.LocalDateTime;
            // Estimates the total by extrapolation: 50 events after 10 of 30 days gives Init(150).
            var days = startDate.Value.Subtract(firstStartDate).TotalDays;
            if (days > 0)
              progress?.Init((int)Math.Round(index * totalDays / days), 0);
          }
          if (endDate >= stopDate || startDate >= stopDate)
          {
            break;
          }
          // If no event moved startDate forward, the window is skipped as a whole; otherwise the
          // loop would request the same empty range again.
          if (startDate == windowStartDate)
            startDate = endDate;
          endDate = startDate.Value.AddMonths(1);
          if (stopDate < endDate)
          {
            endDate = stopDate;
          }
        }
        await progress?.LogMessage($"Nalezeno {countNew} nových událostí z celkových {countTotal}. Ukládám data...");
        // Save has already written each row; SaveChanges writes whatever is still pending.
        ctx.SaveChanges();
      }
    }
    catch (Exception ex)
    {
      // Errors are logged, not rethrown, so the "Completed." message and Finish still run.
      await progress?.LogMessage(new Exception(StringHelper.FormatWith("Error importing google tasks {0}", ex.Message), ex).ToString());
    }
    await progress?.LogMessage("Completed.");
    await progress?.Finish();
  }

  public async Task<CalendarService> CreateService()
  {
    var credential = await getCredentialsAsync();
    return new CalendarService(new BaseClientService.Initializer()
    {
      HttpClientInitializer = credential,
      ApplicationName = ApplicationName,
    });
  }

  internal async Task<ICredential> getCredentialsAsync()
  {
    // Credentials are loaded only on the first call and are then reused from the static fields.
    if (secrets == null)
    {
      if (UsePersonalAccess)
      {
        credPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        if (!String.IsNullOrEmpty(credPath))
        {
          credPath = Path.Combine(credPath, ".credentials", "elrotec-calendar-stats.json");
          // Creates the folder that will hold the token store for the user flow.
          new FileInfo(credPath).Directory.Create();
        }
        using (var stream = this.GetType().Assembly.GetManifestResourceStream("client-secrets.json")) {
          secrets = GoogleClientSecrets.FromStream(stream).Secrets;
        }
        LogHelper.LogMessage(this, Microsoft.Extensions.Logging.LogLevel.Information, "Google credentials stored to '" + credPath + "'.");
      }
      else
      {
        using (var stream = this.GetType().Assembly.GetManifestResourceStream("app-secrets.json"))
        {
          // The service-account key is read from an embedded resource and limited to Scopes.
          var sac = await CredentialFactory.FromStreamAsync<ServiceAccountCredential>(stream, CancellationToken.None);
          googleCredentials = sac.ToGoogleCredential();
          googleCredentials = googleCredentials.CreateScoped(Scopes);
        }
      }
    }
    if (UsePersonalAccess)
    {
      // Blocks on the browser authorization. FileDataStore caches the token under credPath, keyed
      // by "user".
      return AsyncHelper.AsyncResult(GoogleWebAuthorizationBroker.AuthorizeAsync(
          secrets,
          Scopes,
          "user",
          CancellationToken.None,
          new FileDataStore(credPath, true)));
    }
    return googleCredentials;
  }


  /// <summary>
  /// Reads the event by its GoogleId and sends an update only when the title differs.
  /// </summary>
  public async Task UpdateEvent(TaskProcessing task)
  {
    var service = await CreateService();
    Event evnt = await service.Events.Get(CalendarId, task.GoogleId).ExecuteAsync();
    if (evnt != null && evnt.Summary != task.Title)
    {
      evnt.Summary = task.Title;
      await service.Events.Update(evnt, CalendarId, task.GoogleId).ExecuteAsync();
    }
  }
}
