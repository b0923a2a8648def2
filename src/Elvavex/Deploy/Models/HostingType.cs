/*
 * Defines hosting targets with values spaced by ten, and an interface exposing an FTP connection
 * string and a domain.
 */
using Elvavex.Contents;

namespace Elvavex.Deploy.Models
{
    public enum HostingType
    {
        none = 0,
        Elrotec_Debug = 10,
        Elrotec_Release = 20,
        Elvavex = 30,
        Aspone = 40,
        Forpsi = 50,
    }

    public interface IDeployOptions
    {
        public string FtpConnectString { get; }

        public string Domain { get; }
    }
}
