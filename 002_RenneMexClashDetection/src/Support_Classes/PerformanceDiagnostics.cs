/*
 * Collects operation timings and supports batched sync work. Timings come from Measure's
 * disposable scope or a direct Record call and land in a locked queue holding the newest 500.
 * Snapshot copies that queue for Summary and ExportCsv. The batch helpers stand apart from it:
 * progress counts with a status line, a worker pool that runs an action per item and counts
 * failures, and a name-to-id directory that resolves old member names. There is also a grouped
 * issue-update queue and a check for whether an issue still matches its expected state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class PerformanceDiagnostics
    {
        /// <summary>
        /// At most this many samples are kept, and Record drops the oldest first, so 600 records
        /// leave the last 500.
        /// </summary>
        public const int Capacity = 500;
        private static readonly object Gate = new object();
        private static readonly Queue<PerformanceSample> Samples = new Queue<PerformanceSample>();
        private static readonly IDisposable DisabledScope = new NoopScope();
        /// <summary>
        /// Checked in Measure and again in Record, so a scope opened while enabled but disposed
        /// after disabling adds no sample.
        /// </summary>
        public static bool Enabled { get; set; }
        public static IDisposable Measure(string operation, int items = 0)
        {
            if (!Enabled) return DisabledScope;
            return new TimingScope(operation, items);
        }
        public static void Record(string operation, double milliseconds, int items = 0)
        {
            // Blank names, negative times and times failing LengthUnits.IsFinite are dropped
            // silently; negative item counts are stored as 0.
            if (!Enabled || string.IsNullOrWhiteSpace(operation) || !LengthUnits.IsFinite(milliseconds) || milliseconds < 0) return;
            lock (Gate)
            {
                while (Samples.Count >= Capacity) Samples.Dequeue();
                Samples.Enqueue(new PerformanceSample { Utc = DateTime.UtcNow, Operation = operation, Milliseconds = milliseconds, Items = Math.Max(0, items) });
            }
        }
        public static List<PerformanceSample> Snapshot()
        {
            // Copies each sample under the lock, so the returned list can be grouped or formatted
            // without holding it.
            lock (Gate) return Samples.Select(s => new PerformanceSample { Utc = s.Utc, Operation = s.Operation, Milliseconds = s.Milliseconds, Items = s.Items }).ToList();
        }
        public static List<PerformanceSummary> Summary()
        {
            // Groups keep the queue's oldest-first order, so g.Last() is the newest sample for
            // LatestMs, while MaximumMs reads the end of the sorted values. The slowest P95 comes
            // first.
            return Snapshot().GroupBy(s => s.Operation).Select(g =>
            {
                var values = g.Select(s => s.Milliseconds).OrderBy(n => n).ToArray();
                // P95 reads index ceil(n × 0.95) − 1 of the sorted values: 50 samples give index
                // 47, 10 give index 9 (the maximum), and one gives index 0.
                return new PerformanceSummary
                {
                    Operation = g.Key, Samples = values.Length, AverageMs = Math.Round(values.Average(), 2),
                    MaximumMs = Math.Round(values.Last(), 2), P95Ms = Math.Round(values[(int)Math.Ceiling(values.Length * .95) - 1], 2),
                    LatestMs = Math.Round(g.Last().Milliseconds, 2)
                };
            }).OrderByDescending(s => s.P95Ms).ToList();
        }
        public static void Clear() { lock (Gate) Samples.Clear(); }
        public static string ExportCsv()
        {
            var builder = new StringBuilder("UTC,Operation,Milliseconds,Items\r\n");
            // Each operation is quoted with inner quotes doubled, so commas in it stay in one
            // field. Invariant culture keeps dots as decimal points and the timestamp in
            // round-trip form.
            foreach (PerformanceSample sample in Snapshot())
                builder.Append(sample.Utc.ToString("O", CultureInfo.InvariantCulture)).Append(',').Append('"').Append(sample.Operation.Replace("\"", "\"\""))
                    .Append("\",").Append(sample.Milliseconds.ToString("F3", CultureInfo.InvariantCulture)).Append(',').Append(sample.Items.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            return builder.ToString();
        }
        private sealed class NoopScope : IDisposable { public void Dispose() { } }
        private sealed class TimingScope : IDisposable
        {
            private readonly string _operation; private readonly int _items;
            private readonly Stopwatch _watch = Stopwatch.StartNew(); private int _disposed;
            internal TimingScope(string operation, int items) { _operation = operation; _items = items; }
            public void Dispose()
            {
                // Exchange lets only the first Dispose record, even if two run at once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                PerformanceDiagnostics.Record(_operation, _watch.Elapsed.TotalMilliseconds, _items);
            }
        }
    }

    public sealed class OperationProgress
    {
        public int Processed { get; private set; }
        public int Total { get; private set; }
        public int Remaining { get { return Math.Max(0, Total - Processed); } }
        public double Fraction { get { return Total == 0 ? 0 : (double)Processed / Total; } }
        public bool CancellationRequested { get; private set; }
        public void Cancel() { CancellationRequested = true; }
        public void Report(int processed, int total)
        {
            if (total < 0) throw new ArgumentOutOfRangeException("total");
            // Processed is clamped into 0..total: Report(12, 10) stores 10 with 0 remaining, and
            // Report(-3, 10) stores 0.
            Total = total; Processed = Math.Max(0, Math.Min(processed, total));
        }
        public string Status(string stage, TimeSpan elapsed)
        {
            return (string.IsNullOrWhiteSpace(stage) ? "Processing" : stage) + ": " + Processed + " / " + Total
                + " processed, " + Remaining + " remaining | elapsed " + Format(elapsed)
                + (CancellationRequested ? " | Stopping after the current item" : "");
        }
        private static string Format(TimeSpan value) { return Math.Max(0, (int)value.TotalHours).ToString("00") + ":" + value.Minutes.ToString("00") + ":" + value.Seconds.ToString("00"); }
    }

    public sealed class BatchResult
    {
        public int Processed { get; internal set; }
        public int Failed { get; internal set; }
        public bool Stopped { get; internal set; }
    }

    public static class SafeBatch
    {
        /// <summary>
        /// Up to concurrency workers (1 to 16) claim indexes from a shared counter starting at -1,
        /// so each item is handed out at most once, in list order.
        /// </summary>
        public static async System.Threading.Tasks.Task<BatchResult> RunAsync<T>(IList<T> items, int concurrency,
            Func<T, System.Threading.Tasks.Task> action, Func<bool> stop, Action<int, int> progress, Action<Exception> error)
        {
            if (items == null || action == null) throw new ArgumentNullException();
            if (concurrency < 1 || concurrency > 16) throw new ArgumentOutOfRangeException("concurrency");
            int next = -1, processed = 0, failed = 0; object progressGate = new object();
            var workers = new List<System.Threading.Tasks.Task>();
            // No more workers than items are started; an empty list returns all zeros with Stopped
            // false.
            for (int i = 0; i < Math.Min(concurrency, items.Count); i++)
                workers.Add(new Func<System.Threading.Tasks.Task>(async () =>
                {
                    // stop is checked before each claim, so running items finish but no new ones
                    // are handed out.
                    while (stop?.Invoke() != true)
                    {
                        int index = Interlocked.Increment(ref next);
                        if (index >= items.Count) return;
                        // A thrown exception counts as failed and goes to error without ending the
                        // worker. processed rises for success and failure alike, and progress runs
                        // under a lock so its counts arrive in order.
                        try { await action(items[index]); }
                        catch (Exception ex) { Interlocked.Increment(ref failed); error?.Invoke(ex); }
                        finally { lock (progressGate) { progress?.Invoke(++processed, items.Count); } }
                    }
                })());
            await System.Threading.Tasks.Task.WhenAll(workers);
            // Stopped is true only when some items were never processed and stop still answers
            // true.
            return new BatchResult { Processed = processed, Failed = failed, Stopped = processed < items.Count && stop?.Invoke() == true };
        }
    }

    /// <summary>
    /// Current maps names to ids from the latest Refresh. Aliases keeps every name seen so far plus
    /// those given to the constructor, so an old name resolves while its id is still current.
    /// </summary>
    public sealed class AccMemberDirectory
    {
        public DateTime LoadedUtc { get; private set; }
        public Dictionary<string, string> Current { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Aliases { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public AccMemberDirectory(IDictionary<string, string> aliases = null) { if (aliases != null) foreach (var pair in aliases) Aliases[pair.Key] = pair.Value; }
        public void Refresh(IDictionary<string, string> members, DateTime utc)
        {
            Current = new Dictionary<string, string>(members, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Current) Aliases[pair.Key] = pair.Value;
            LoadedUtc = utc;
        }
        public bool IsFresh(DateTime utc) { return LoadedUtc != default(DateTime) && utc >= LoadedUtc && utc - LoadedUtc < TimeSpan.FromMinutes(5); }
        /// <summary>
        /// Tries a current key ignoring case, then an id with exact case, then an alias whose id is
        /// current. With alias "Old Name"→u1 and Current "New Name"→u1, "old name" yields u1.
        /// </summary>
        public bool TryResolve(string name, out string id)
        {
            id = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (Current.TryGetValue(name, out id)) return true;
            if (Current.Values.Contains(name)) { id = name; return true; }
            if (Aliases.TryGetValue(name, out id) && Current.Values.Contains(id)) return true;
            id = null; return false;
        }
        /// <summary>
        /// Maps a resolvable name or id to its current name, so "Old Name" gives "New Name";
        /// unresolved input comes back unchanged.
        /// </summary>
        public string CurrentName(string name) { string id; return TryResolve(name, out id) ? Current.First(p => p.Value == id).Key : name; }
    }

    /// <summary>
    /// Each update starts as soon as it is added; once capacity (1 to 6) updates are outstanding,
    /// AddAsync waits for the whole group.
    /// </summary>
    public sealed class IssueUpdateQueue
    {
        private readonly int _capacity; private readonly Func<bool> _stopped; private readonly Action _processed;
        private readonly List<Tuple<System.Threading.Tasks.Task<bool>, Func<System.Threading.Tasks.Task>>> _pending = new List<Tuple<System.Threading.Tasks.Task<bool>, Func<System.Threading.Tasks.Task>>>();
        public IssueUpdateQueue(int capacity, Func<bool> stopped, Action processed)
        { if (capacity < 1 || capacity > 6) throw new ArgumentOutOfRangeException("capacity"); _capacity = capacity; _stopped = stopped; _processed = processed; }
        public async System.Threading.Tasks.Task AddAsync(Func<System.Threading.Tasks.Task<bool>> update, Func<System.Threading.Tasks.Task> missing)
        {
            if (_stopped?.Invoke() == true) throw new OperationCanceledException();
            _pending.Add(Tuple.Create(Start(update), missing));
            if (_pending.Count >= _capacity) await FlushAsync();
        }
        private static async System.Threading.Tasks.Task<bool> Start(Func<System.Threading.Tasks.Task<bool>> update) { return await update(); }
        public async System.Threading.Tasks.Task FlushAsync()
        {
            if (_pending.Count == 0) return;
            Tuple<System.Threading.Tasks.Task<bool>, Func<System.Threading.Tasks.Task>>[] batch = _pending.ToArray(); _pending.Clear();
            // Exceptions are ignored here only so that every update finishes; each one resurfaces
            // and is collected when its task is awaited below.
            try { await System.Threading.Tasks.Task.WhenAll(batch.Select(p => p.Item1)); } catch { }
            var errors = new List<Exception>();
            // A false result, which IssueUpdatePayload.IsUpdated gives for 404, runs the missing
            // callback unless stopped. _processed fires once per item even on failure, and all
            // errors are thrown together.
            foreach (Tuple<System.Threading.Tasks.Task<bool>, Func<System.Threading.Tasks.Task>> item in batch)
                try { if (!await item.Item1) { if (_stopped?.Invoke() != true && item.Item2 != null) await item.Item2(); } }
                catch (Exception ex) { errors.Add(ex); }
                finally { _processed?.Invoke(); }
            if (errors.Count > 0) throw new AggregateException("ACC updates failed.", errors);
        }
    }

    public sealed class SyncIssueState
    {
        public string Title, Status, Assignee, Level, Zone;
        public double[] Position; public bool PositionIsWorld;
        public static bool Unchanged(SyncIssueState actual, SyncIssueState expected, double tolerance, bool refreshViewpoints)
        {
            // Any doubt counts as changed. A viewpoint refresh, a null state, a non-world or
            // non-three-value position, or a bad tolerance returns false.
            if (refreshViewpoints || actual == null || expected == null || !actual.PositionIsWorld || !expected.PositionIsWorld || !LengthUnits.IsFinite(tolerance) || tolerance < 0 || actual.Position?.Length != 3 || expected.Position?.Length != 3) return false;
            bool Same(string a, string b) { return string.Equals(a ?? "", b ?? "", StringComparison.Ordinal); }
            if (!Same(actual.Title, expected.Title) || !Same(actual.Status, expected.Status) || !Same(actual.Assignee, expected.Assignee) || !Same(actual.Level, expected.Level) || !Same(actual.Zone, expected.Zone)) return false;
            // Each axis may differ by up to tolerance: with tolerance 0.5, 10 and 10.5 match, but
            // 10 and 10.6 do not.
            for (int i = 0; i < 3; i++) if (!LengthUnits.IsFinite(actual.Position[i]) || !LengthUnits.IsFinite(expected.Position[i]) || Math.Abs(actual.Position[i] - expected.Position[i]) > tolerance) return false;
            return true;
        }
    }
}
