/*
 * Data access for typed content: fetch a schema by name, list items with a filter and sort, and
 * delete an item by UUID.
 */
using Elvavex.Contents;

namespace Elvavex.ProjectsLib.Services
{
    public interface IProjectsApiData
    {
        Schema GetSchema(string name);
        Task<IEnumerable<C>> ListAsync<C>(string filtr, string sortProperty, bool ascending) where C : ContentBase;
        Task DeleteAsync<C>(string UUID) where C : ContentBase;
    }
}
