/*
 * Time entry content record with date, rate, total time and description, tied to a project and
 * optionally to a payment.
 */
using Elvavex.Contents;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvavex.ProjectsLib.Models
{
    public class Time : ContentBase
    {
        /// <summary>
        /// Product of TotalTime and Rate, with each null taken as 0; for example, 2.5 at a rate of
        /// 800 gives 2000, and a missing rate gives 0.
        /// </summary>
        [NotMapped]
        public decimal Price { get => TotalTime.GetValueOrDefault() * Rate.GetValueOrDefault(); }

        public override int Priority => 2;

        public Time() : base("Time") { Repository = "projects"; }

        public virtual string? Description { get; set; } = null!;
        public virtual DateTime? Date { get; set; }
        public virtual decimal? Rate { get; set; }
        public virtual string? ProjectUUID { get; set; }
        public virtual string? PaymentUUID { get; set; }
        public virtual decimal? TotalTime { get; set; }
    }
}
