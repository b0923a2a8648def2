/*
 * Supplies a report with one Payment, loaded by PreviewUUID for previews, and builds a CZK QR
 * payment code for it.
 */
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.Contents;
using Elvavex.ProjectsLib;
using Elvavex.Shop.Services;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Elvavex.ProjectsLib.Models
{
    public class PrintPaymentModel : IReportDatasource
    {
        public string PreviewUUID { get; set; }
        public Payment Payment { get; set; }     

        public string GetQrCode()
        {
            QRService qrService = new QRService();
            // The QR payload joins a fixed account string with the payment amount cast to decimal
            // and its variable symbol, so Payment must be set before this runs.
            QRParams par = new QRParams("CZ6500000000001234567890", (decimal)this.Payment.Amount, "CZK")
            {
                VariableSymbol = this.Payment.VariableSymbol,
                PixelPerModule = 4
            };
            return qrService.GenerateBasicQRPayment(par, true);
        }

        public void Init(ReportService reportManager, IReportConfig reportDefinition, object modelRef)
        {
        }

        public void PreparePreview(IReportConfig cfg, ReportService reportManager)
        {
            if (!string.IsNullOrEmpty(this.PreviewUUID))
            {
                using (RepositoryDbContext db = RepositoryDbContext.Create("projects"))
                {
                    // Project and its invoice address are loaded eagerly because the context is
                    // disposed right after; an unknown UUID leaves Payment null.
                    this.Payment = db.Set<Payment>().Include(it => it.Project).ThenInclude(it => it.InvoiceAddress).Where(it => it.UUID == this.PreviewUUID).FirstOrDefault();
                }
            }
        }
    }
}
