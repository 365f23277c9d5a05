using System;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Per-clash columns used by the lifecycle views.</summary>
    public class ClashFacts
    {
        public string Test { get; set; }
        public string Status { get; set; }
        public string Assignee { get; set; }
        public string Level { get; set; }
        public string Zone { get; set; }
    }

    /// <summary>A clash count on one calendar day.</summary>
    public class HistoryRow : ClashFacts
    {
        public DateTime Day { get; set; }
        /// <summary>
        /// Count holds the number of clashes sharing these columns on Day.
        /// </summary>
        public int Count { get; set; }
    }
}
