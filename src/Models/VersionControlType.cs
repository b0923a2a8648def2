/*
 * Version control systems, numbered consecutively with None as zero.
 */
namespace Elvavex.ProjectsLib.Models 
{
    public enum VersionControlType { None = 0, SvnStorm = 1, SvnElvavex = 2, GitElvavex=3 };
}
