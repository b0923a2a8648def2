// The host's part of the example, and no more: it builds the host's container with the stand-in's
// services and the library's registration, and serves the library's middleware and the host's content API
// on 127.0.0.1:5080.
// The first argument, when given, is the data folder.
using Elvavex.Contents;
using Elvavex.ProjectsLib;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Services;

Elvavex.Environment.Current = new Elvavex.Environment(args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "data"));

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<ReportService>().AddSingleton<MessageService>().AddProjectsLib();
builder.Services.Configure<RemoteDbBackupOptions>(o => o.DbName = "projects");

var app = builder.Build();
Elvavex.Environment.Services = app.Services;
app.UseMiddleware<RemoteDbBackupMiddleware>();
app.MapContentApi();
app.Run("http://127.0.0.1:5080");
