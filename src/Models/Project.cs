/*
 * Project content record that ties together a client, an invoice address, contracts, tasks, times,
 * hostings and payments, plus domain and version control data. Contracts and hostings are matched
 * on their ParentUUID, while tasks, times and payments are matched on ProjectUUID. The invoice
 * address is resolved through InvoiceAddressUUID.
 */
using Elvavex.Contents;
using Elvavex.ProjectsLib.Services;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.Http.Headers;

namespace Elvavex.ProjectsLib.Models
{
    public class Project : ContentBase
    {
        [ForeignKey("ParentUUID", IsSingle = false)]
        public IEnumerable<Contract>? Contracts { get; set; }

        [ForeignKey("ProjectUUID", IsSingle = false)]
        public IEnumerable<TaskProcessing>? TaskProcessings { get; set; }

        [ForeignKey("ProjectUUID", IsSingle = false)]
        public IEnumerable<Time>? Times { get; set; }

        [ForeignKey("ParentUUID", IsSingle = false)]
        public IEnumerable<Hosting>? Hostings { get; set; }

        [ForeignKey("ProjectUUID", IsSingle = false, BackPropertyName = "Project")]        
        public IEnumerable<Payment>? Payments { get; set; }

        /// <summary>
        /// Resolved through this record's ParentUUID; the client lists this project in its
        /// Projects.
        /// </summary>
        [ForeignKey("ParentUUID", BackPropertyName = "Projects")]
        public Client Client { get; set; }

        [ForeignKey("InvoiceAddressUUID")]
        public Address InvoiceAddress { get; set; }

        /// <summary>
        /// Not stored: it is recomputed from VersionControlUrl by
        /// ProjectService.GetVersionControlType on every read, so editing the URL changes the type
        /// at once.
        /// </summary>
        [NotMapped]
        public VersionControlType VersionControlType { get => ProjectService.GetVersionControlType(VersionControlUrl); }

        public override int Priority => 2;

        public Project() : base("Project") { Repository = "projects"; }

        public virtual string Name { get; set; } = null!;
        public virtual string Description { get; set; } = null!;
        public virtual string InvoiceAddressUUID { get; set; } = null!;
        public virtual string DomainName { get; set; } = null!;
        public virtual string DomainInfo { get; set; } = null!;
        public virtual string KnownPaths { get; set; } = null!;
        public virtual string VersionControlUrl { get; set; } = null!;
    }
}
