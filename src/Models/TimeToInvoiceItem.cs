/*
 * Wraps a time entry with its project and a selection flag, unselected initially.
 */
using Elvavex.Contents;

namespace Elvavex.ProjectsLib.Models
{
    public class TimeToInvoiceItem
    {
        public Time Time { get; set; }
        public Project Project { get; set; }
        public bool Selected { get; set; } = false;
    }
}
