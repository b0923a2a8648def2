/*
 * Invoicing parties, with None as zero and gapped values after it.
 */
namespace Elvavex.ProjectsLib.Models
{
    public enum InvoicedByEnum
    {
        None = 0,
        Hosting = 5,
        Bramerio = 10,
        Mivolix = 20
    }
}
