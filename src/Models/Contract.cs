/*
 * Contract content record with optional dates, price, billing period and text, kept in the
 * projects repository. Its task processings and payments are matched on their ContractUUID, so
 * each contract owns the rows that carry its key.
 */
using Elvavex.Contents;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvavex.ProjectsLib.Models
{
    public class Contract : ContentBase
    {
        /// <summary>
        /// Read-only and not stored: it casts the nullable integer Type on each read, so a null
        /// Type gives a null ContractType.
        /// </summary>
        [NotMapped]
        public ContractType? ContractType { get => (ContractType?)this.Type; }

        [ForeignKey("ContractUUID", IsSingle = false)]
        public IEnumerable<TaskProcessing>? TaskProcessings { get; set; }

        [ForeignKey("ContractUUID", IsSingle = false)]
        public IEnumerable<Payment>? Payments { get; set; }

        public override int Priority => 2;

        public Contract() : base("Contract") { Repository = "projects"; }

        public virtual string? Description { get; set; } = null!;
        public virtual int? Type { get; set; }
        public virtual DateTime? DateFrom { get; set; } = null!;
        public virtual DateTime? DateTo { get; set; } = null!;
        public virtual int BillingPeriod { get; set; }
        public virtual decimal? Price { get; set; }
        public virtual string? Text { get; set; } = null!;
    }
}
