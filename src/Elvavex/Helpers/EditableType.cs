/*
 * Chooses between direct SQL and API access; DirectSql gates the lookup fields in
 * TaskProcessingEditables.
 */
namespace Elvavex.Helpers
{
    public enum EditableType
    {
        DirectSql = 0,
        Api = 1
    }
}
