/*
 * Task content record with a title, a date, a decimal time, a Google id and the user login. It is
 * tied to a project and a contract through ProjectUUID and ContractUUID, the keys that the Project
 * and Contract lists match on.
 */
using Elvavex.Contents;
using System;

namespace Elvavex.ProjectsLib.Models
{
    public class TaskProcessing : ContentBase
    {
        public override int Priority => 2;

        public TaskProcessing() : base("TaskProcessing") { Repository = "projects"; }

        public virtual string Title { get; set; } = null!;

        public virtual string GoogleId { get; set; } = null!;

        public virtual DateTime? Date { get; set; }

        public virtual decimal? Time { get; set; }

        public virtual string ProjectUUID { get; set; }

        public virtual string ContractUUID { get; set; }

        /// <summary>Login of the user whose calendar event this task came from.</summary>
        public virtual string UserId { get; set; } = null!;
    }
}
