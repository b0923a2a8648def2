/*
 * Client content record in the projects repository with a title and description. Its Addresses are
 * matched on their ParentUUID, and Project.Client names Projects as its back property.
 */
using Elvavex.Contents;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvavex.ProjectsLib.Models
{
    public class Client : ContentBase
    {
        public IEnumerable<Project>? Projects { get; set; }

        [ForeignKey("ParentUUID", IsSingle = false)]
        public IEnumerable<Address>? Addresses { get; set; }

        public override int Priority => 2;

        public Client() : base("Client") { Repository = "projects"; }

        public virtual string Title { get; set; } = null!;
        public virtual string Description { get; set; } = null!;
    }
}
