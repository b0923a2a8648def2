/*
 * Lists outcomes of comparing a file between local and remote sides.
 */
namespace Elvavex.Deploy.Models
{
    public enum FileCompareChange
    {
        Unknown,
        Same,
        NewOnRemote,
        NewOnLocal,
        Changed,
        ChangedText,
        ChangedBinary
    }
}
