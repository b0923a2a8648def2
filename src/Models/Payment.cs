/*
 * Payment content record with invoice numbers, dates, amount, VAT rate, advance and commission,
 * tied to a project and optionally to a contract. Its Times are matched on their PaymentUUID, and
 * Project.Payments names Project as the back property set here.
 */
using Elvavex.Contents;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvavex.ProjectsLib.Models
{
    public class Payment : ContentBase
    {
        public Project Project { get; set; }
        [ForeignKey("PaymentUUID", IsSingle = false)]
        public IEnumerable<Time>? Times { get; set; }

        [NotMapped]
        public InvoicedByEnum InvoicedByPerson { 
            // Reading maps a null InvoicedBy to the enum value 0, and writing stores the enum's
            // integer. A field that was null therefore reads back as 0, never null.
            get => (InvoicedByEnum)(InvoicedBy ?? 0);
            set => InvoicedBy = (int?)value;
        }

        public override int Priority => 2;

        public Payment() : base("Payment") { Repository = "projects"; }
        public virtual string VariableSymbol { get; set; } = null!;
        public virtual string? ProjectUUID { get; set; }
        public virtual string? ContractUUID { get; set; }
        public virtual DateTime? Date { get; set; }
        public virtual DateTime? PurgeDate { get; set; }
        public virtual DateTime? PayDate { get; set; }
        public virtual decimal? Amount { get; set; }
        public virtual decimal? VatRate { get; set; }
        public virtual string? Description { get; set; }
        public virtual string InvoiceNumber { get; set; }
        public virtual DateTime? InvoiceDate { get; set; }
        public virtual DateTime? TaxDate { get; set; }
        public virtual DateTime? InvoicePurgeDate { get; set; }
        public virtual decimal? AdvancePayment { get; set; }
        public virtual string? InvoiceText { get; set; }
        public virtual string SendedInvoices { get; set; } = null!;
        public virtual bool? Overdue { get; set; }
        public virtual int? InvoicedBy { get; set; }
        public virtual decimal? Commission { get; set; }
    }
}
