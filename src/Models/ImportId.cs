/*
 * Content record that pairs a local id and schema with a remote id and schema, plus a free Data
 * string, kept in the projects repository.
 */
using Elvavex.Contents;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.ProjectsLib.Models
{
    public class ImportId : ContentBase
    {
        public override int Priority => 2;

        public ImportId() : base("ImportId") { Repository = "projects"; }

        public virtual string LocalId { get; set; } = null!;
        public virtual string LocalSchema { get; set; } = null!;
        public virtual string RemoteId { get; set; } = null!;
        public virtual string RemoteSchema { get; set; } = null!;
        public virtual string Data { get; set; } = null!;
    }
}
