/*
 * Settings for time processing: an internal project UUID, a string map of internal contracts that
 * starts empty, and a rate.
 */
using System.Collections.Generic;

namespace Elvavex.ProjectsLib.Models
{
    public class TimeProcessingOptions
    {
        public string InternalProjectUUID { get; set; }
        public Dictionary<string, string> InternalContracts { get; set; } = new Dictionary<string, string>();
        public decimal Rate { get; set; }
    }
}
