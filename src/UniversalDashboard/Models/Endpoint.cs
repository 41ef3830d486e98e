using System;
using UniversalDashboard.Utilities;

namespace UniversalDashboard.Models
{
    public abstract class AbstractEndpoint
    {
        public string Name { get; set; }

        /// <summary>
        /// Roles allowed to call this endpoint. Null or only empty names means anyone may.
        /// </summary>
        public string[] Role { get; set; }

        /// <summary>
        /// When set, the scheduler runs the endpoint at this interval.
        /// </summary>
        public TimeSpan? Schedule { get; set; }

        public double AverageExecutionTime { get; set; }

        public MovingAverage MovingAverage { get; } = new MovingAverage(10);
    }

    /// <summary>
    /// An endpoint whose work is a PowerShell script.
    /// </summary>
    public class Endpoint : AbstractEndpoint
    {
        public string ScriptBlock { get; set; }
    }
}
