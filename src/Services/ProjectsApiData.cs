/*
 * Reads and deletes the projects content through the host's content API over HTTP. Each request
 * goes through one shared HttpClient to a URL built from ApiUrl and the class name of C.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using System.Net.Http.Json;

namespace Elvavex.ProjectsLib.Services
{
    /// <summary>
    /// The projects data over the host's content API.
    /// </summary>
    public class ProjectsApiData : IProjectsApiData
    {
        /// <summary>
        /// Address of the content API of the "projects" repository.
        /// </summary>
        public static string ApiUrl = "http://127.0.0.1:5080/api/contents/projects/";

        private static readonly HttpClient client = new HttpClient();

        public Schema GetSchema(string name) =>
            client.GetFromJsonAsync<Schema>(ApiUrl + Uri.EscapeDataString(name) + "/schema").AsyncResult();

        /// <summary>
        /// A null filter or sort is sent as an empty value. The example host's API then skips that
        /// step, so all rows come back unsorted.
        /// </summary>
        public async Task<IEnumerable<C>> ListAsync<C>(string filtr, string sortProperty, bool ascending) where C : ContentBase =>
            await client.GetFromJsonAsync<List<C>>($"{ApiUrl}{typeof(C).Name}?filter={Uri.EscapeDataString(filtr ?? "")}&sort={Uri.EscapeDataString(sortProperty ?? "")}&ascending={ascending}");

        /// <summary>
        /// A missing row answers 404, and EnsureSuccessStatusCode turns that into an exception.
        /// </summary>
        public async Task DeleteAsync<C>(string UUID) where C : ContentBase =>
            (await client.DeleteAsync(ApiUrl + typeof(C).Name + "/" + Uri.EscapeDataString(UUID))).EnsureSuccessStatusCode();
    }
}
