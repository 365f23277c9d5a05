namespace SELTELOR.KingStuds.Services
{
    /// <summary>
    /// Progress sink for long runs; the generator polls IsCancelled between ceilings.
    /// </summary>
    public interface IProgressReporter
    {
        /// <summary>
        /// done counts finished items out of total; current names the item in progress.
        /// </summary>
        void Report(int done, int total, string current);
        bool IsCancelled { get; }
    }
}
