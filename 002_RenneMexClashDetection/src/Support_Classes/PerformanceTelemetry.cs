using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// One local timing sample: when it was taken, the operation name, the elapsed
    /// time and the number of items handled.
    /// </summary>
    public sealed class PerformanceSample
    {
        /// <summary>
        /// Property names form the JSON shape used by Newtonsoft.Json, so renaming one changes the
        /// serialized data.
        /// </summary>
        public DateTime Utc { get; set; }
        public string Operation { get; set; }
        public double Milliseconds { get; set; }
        public int Items { get; set; }
    }

    /// <summary>Aggregated timings for one operation.</summary>
    public sealed class PerformanceSummary
    {
        public string Operation { get; set; }
        public int Samples { get; set; }
        public double AverageMs { get; set; }
        public double P95Ms { get; set; }
        public double MaximumMs { get; set; }
        public double LatestMs { get; set; }
    }
}
