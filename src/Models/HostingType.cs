/*
 * Hosting targets, numbered in steps of ten from None at zero.
 */
using Elvavex.Contents;

namespace Elvavex.ProjectsLib.Models
{
    public enum HostingType
    {
        None = 0,
        Elrotec_Debug = 10,
        Elrotec_Release = 20,
        Elvavex = 30,
        Aspone = 40,
        Forpsi = 50,
    }
}
