using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Models.Editables;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.ProjectsLib
{
    /// <summary>
    /// The library's settings and its registration into the host's container.
    /// </summary>
    public static class ProjectsLibHelper
    {
        /// <summary>
        /// How editables and lookups reach their data: straight from the "projects" database, or through
        /// IProjectsApiData.
        /// </summary>
        public static EditableType EditableType { get; set; } = EditableType.DirectSql;

        /// <summary>
        /// Whether the client and project forms save as they are edited.
        /// </summary>
        public static bool AutoSave { get; set; }

        /// <summary>
        /// Puts the library's services, its middleware and their options into the host's container.
        /// </summary>
        public static IServiceCollection AddProjectsLib(this IServiceCollection services)
        {
            services.AddSingleton<InvoiceService>();
            services.AddSingleton<ProjectService>();
            services.AddSingleton<GoogleImportService>();
            services.AddSingleton<DatabaseDeployService>();
            services.AddSingleton<IProjectsApiData, ProjectsApiData>();
            services.AddTransient<RemoteDbBackupMiddleware>();
            services.AddOptions<RemoteDbBackupOptions>().Configure(o => o.RepositoryName = "projects");
            services.AddOptions<TimeProcessingOptions>();
            return services;
        }

        /// <summary>
        /// Gives the field a lookup of C whose rows come as EditableType says.
        /// </summary>
        public static EditableFieldInfo WithProjectsLookupEditor<C>(this EditableFieldInfo field, Func<ProjectsLookupOptions<C>, ProjectsLookupOptions<C>> setup) where C : ContentBase
        {
            field.Editor = EditFieldType.Lookup;
            field.EditorOptions = setup(new ProjectsLookupOptions<C>());
            return field;
        }
    }
}
