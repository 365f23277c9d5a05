// --------------------------------------------------------------------------
// Clash history & burndown logic and the pin alignment transform.
// --------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Builds per-day clash count snapshots, compares them, and turns a series of snapshots into
    /// cumulative found/closed points for a burndown chart.
    /// </summary>
    public static class ClashHistory
    {
        public static bool IsClosed(string status)
        {
            // The match is exact and case-sensitive, so "resolved" or " Approved" do not count as
            // closed.
            return status == "Approved" || status == "Resolved";
        }

        /// <summary>
        /// Groups clashes by test, status, assignee, level and zone, with nulls folded to "", and
        /// counts each group. Example: three clashes sharing all five values become one row with
        /// Count 3. The sort gives a stable row order.
        /// </summary>
        public static List<HistoryRow> Snapshot(IEnumerable<ClashFacts> clashes, DateTime day)
        {
            var rows = (clashes ?? Enumerable.Empty<ClashFacts>())
                .GroupBy(c => (c.Test ?? "", c.Status ?? "", c.Assignee ?? "",
                               c.Level ?? "", c.Zone ?? ""))
                .Select(g => new HistoryRow
                {
                    Day = day.Date,
                    Test = g.Key.Item1, Status = g.Key.Item2, Assignee = g.Key.Item3,
                    Level = g.Key.Item4, Zone = g.Key.Item5,
                    Count = g.Count()
                })
                .OrderBy(r => r.Test).ThenBy(r => r.Status).ThenBy(r => r.Assignee)
                .ThenBy(r => r.Level).ThenBy(r => r.Zone)
                .ToList();

            // Keep a zero-count day so the cumulative curves stay continuous.
            if (rows.Count == 0)
            {
                rows.Add(new HistoryRow
                {
                    Day = day.Date, Count = 0,
                    Test = "", Status = "", Assignee = "", Level = "", Zone = ""
                });
            }
            return rows;
        }

        /// <summary>
        /// Compares the rows as sets of the five key fields plus Count, ignoring Day and order.
        /// Null sequences count as empty, and duplicate rows collapse into one.
        /// </summary>
        public static bool SameCounts(IEnumerable<HistoryRow> a, IEnumerable<HistoryRow> b)
        {
            Func<HistoryRow, (string, string, string, string, string, int)> key =
                r => (r.Test, r.Status, r.Assignee, r.Level, r.Zone, r.Count);
            var sa = new HashSet<(string, string, string, string, string, int)>(
                (a ?? Enumerable.Empty<HistoryRow>()).Select(key));
            var sb = new HashSet<(string, string, string, string, string, int)>(
                (b ?? Enumerable.Empty<HistoryRow>()).Select(key));
            return sa.SetEquals(sb);
        }

        public static List<BurndownPoint> Burndown(
            IEnumerable<HistoryRow> rows,
            Func<HistoryRow, bool> include,
            DateTime today)
        {
            // Drops rows dated after today. For each remaining day, it sums the counts of rows
            // passing `include`, clamping negatives to 0, and separately sums those with a closed
            // status.
            var daily = (rows ?? Enumerable.Empty<HistoryRow>())
                .Where(r => r.Day.Date <= today.Date)
                .GroupBy(r => r.Day.Date)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        var sel = g.Where(include).ToList();
                        return (
                            Found: sel.Sum(r => Math.Max(0, r.Count)),
                            Closed: sel.Where(r => IsClosed(r.Status))
                                       .Sum(r => Math.Max(0, r.Count))
                        );
                    });

            var points = new List<BurndownPoint>();
            // No rows on or before today yields an empty series.
            if (daily.Count == 0) return points;

            var first = daily.Keys.Min();
            var last = today.Date;
            var found = 0; var closed = 0;
            // Emits every day from the earliest snapshot through today. Days without a snapshot
            // repeat the last totals, so each point is a snapshot's total, not a sum across days.
            // Example: day 1 at 10/2 and day 3 at 12/5, with today as day 4, give 10/2, 10/2,
            // 12/5, 12/5.
            for (var d = first; d <= last; d = d.AddDays(1))
            {
                if (daily.TryGetValue(d, out var c)) { found = c.Found; closed = c.Closed; }
                points.Add(new BurndownPoint
                {
                    Day = d,
                    CumulativeFound = found,
                    CumulativeClosed = closed
                });
            }
            return points;
        }
    }

    /// <summary>Per-model linear transform.</summary>
    public class PinTransform
    {
        /// <summary>
        /// Maps p to Scale·Rotation·p + Translation.
        /// </summary>
        public double Scale = 1.0;
        public double[] Rotation;       // row-major 3x3
        public double[] Translation;    // xyz
        /// <summary>
        /// `ResidualRms`, `PointCount` and `RotationSolved` are metadata that `Inverse` carries
        /// over unchanged.
        /// </summary>
        public double ResidualRms;
        public int PointCount;
        public bool RotationSolved;

        public static PinTransform Identity() => new PinTransform
        {
            Scale = 1,
            Rotation = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 },
            Translation = new double[] { 0, 0, 0 },
            ResidualRms = 0, PointCount = 0, RotationSolved = false
        };

        public double[] Apply(double[] p)
        {
            var rx = Rotation[0] * p[0] + Rotation[1] * p[1] + Rotation[2] * p[2];
            var ry = Rotation[3] * p[0] + Rotation[4] * p[1] + Rotation[5] * p[2];
            var rz = Rotation[6] * p[0] + Rotation[7] * p[1] + Rotation[8] * p[2];
            return new double[]
            {
                Scale * rx + Translation[0],
                Scale * ry + Translation[1],
                Scale * rz + Translation[2]
            };
        }

        /// <summary>Exact inverse (viewable point -> document point).</summary>
        public PinTransform Inverse()
        {
            // A near-zero scale returns the identity instead of dividing. The transpose below
            // stands in for the inverse rotation, so the result matches the inverse only when
            // Rotation is orthonormal.
            if (Math.Abs(Scale) < 1e-12) return Identity();
            var r = Rotation;
            // R^T for a rotation.
            var rt = new double[] { r[0], r[3], r[6], r[1], r[4], r[7], r[2], r[5], r[8] };
            // The inverse is q ↦ (1/s)·Rᵀ·(q − T). Example: scale 2 and T = (4,0,0) map 3 to 10,
            // and the inverse (scale 0.5, translation (−2,0,0)) maps 10 back to 3.
            var invS = 1.0 / Scale;
            var t = Translation;
            var nt = new double[]
            {
                -invS * (rt[0] * t[0] + rt[1] * t[1] + rt[2] * t[2]),
                -invS * (rt[3] * t[0] + rt[4] * t[1] + rt[5] * t[2]),
                -invS * (rt[6] * t[0] + rt[7] * t[1] + rt[8] * t[2])
            };
            return new PinTransform
            {
                Scale = invS, Rotation = rt, Translation = nt,
                ResidualRms = ResidualRms, PointCount = PointCount,
                RotationSolved = RotationSolved
            };
        }
    }

    public static class PinAlignment
    {
        /// <summary>
        /// Estimates only a uniform scale; rotation stays identity and translation stays zero. Each
        /// pair contributes (src·dst) / (src·src), the least-squares scale for that pair, and
        /// source points near the origin are skipped. Example: src (1,0,0) with dst (0.305,0,0)
        /// gives 0.305, which snaps to 0.3048.
        /// </summary>
        static public PinTransform Solve(IList<(double[] src, double[] dst)> pairs)
        {
            if (pairs == null || pairs.Count == 0) return PinTransform.Identity();

            var ratios = new List<double>();
            foreach (var (src, dst) in pairs)
            {
                var den = src[0] * src[0] + src[1] * src[1] + src[2] * src[2];
                if (den <= Eps) continue;
                var num = src[0] * dst[0] + src[1] * dst[1] + src[2] * dst[2];
                ratios.Add(num / den);
            }
            if (ratios.Count == 0) return PinTransform.Identity();

            // The median limits the pull of a few badly placed pins on the estimate.
            var s = Median(ratios);
            s = SnapToUnitRatio(s);
            // NaN, infinite, zero or negative scales fall back to the identity.
            if (double.IsNaN(s) || double.IsInfinity(s) || s <= Eps)
                return PinTransform.Identity();

            var xf = new PinTransform
            {
                Scale = s,
                Rotation = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 },
                Translation = new double[] { 0, 0, 0 },
                PointCount = ratios.Count,
                RotationSolved = false
            };
            // The residual covers every pair, including those skipped for the ratio, and divides
            // by the total pair count.
            xf.ResidualRms = Residual(xf, pairs);
            return xf;
        }

        static double Median(List<double> values)
        {
            var sorted = values.OrderBy(x => x).ToList();
            int n = sorted.Count;
            // An even count averages the two middle values, so [1,2,3,10] gives 2.5.
            return n % 2 == 1 ? sorted[n / 2] : 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
        }

        static double SnapToUnitRatio(double s)
        {
            // Checks candidates in array order and returns the first within 2% of that candidate's
            // own value.
            foreach (var u in UnitRatios)
                if (Math.Abs(s - u) <= 0.02 * u) return u;
            return s;
        }

        static double Residual(PinTransform xf, IList<(double[] src, double[] dst)> pairs)
        {
            double sum = 0;
            int n = pairs.Count;
            foreach (var (src, dst) in pairs)
            {
                var e = xf.Apply(src);
                for (int i = 0; i < 3; i++)
                {
                    var d = e[i] - dst[i];
                    sum += d * d;
                }
            }
            return Math.Sqrt(sum / n);
        }

        /// <summary>
        /// The listed ratios are checked in this order, and 1.0 comes first, so a ratio near 1
        /// snaps to 1 before any other candidate is tried.
        /// </summary>
        static readonly double[] UnitRatios =
        {
             1.0, 0.3048, 3.280839895013123,
            0.0254, 39.37007874015748,
            0.001, 1000.0,
            0.01, 100.0,
            0.9144, 1.0936132983377078,
            12.0, 25.4, 304.8
        };

        const double Eps = 1e-12;
    }
}
