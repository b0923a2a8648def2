/*
 * Pairs a project and contract with optional previous and next dates for invoicing.
 */
using Elvavex.Contents;

namespace Elvavex.ProjectsLib.Models
{
    public class ProjectToInvoiceItem
    {
        public Project Project { get; set; }
        public Contract Contract { get; set; }
        public System.DateTime? LastDate { get; set; }
        public System.DateTime? NextDate { get; set; }
    }
}
