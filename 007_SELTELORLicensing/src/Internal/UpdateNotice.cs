using System;
using System.Threading;

namespace SELTELOR.Licensing.Internal
{
    /// <summary>
    /// Keeps the held license up to date while a licensed tool runs: it is renewed from the service
    /// every few hours, and the tools hear of a change through LicenseManager.LicenseChanged.
    /// </summary>
    internal static class UpdateNotice
    {
        private static readonly TimeSpan Interval = TimeSpan.FromHours(4);
        private static Timer _timer;

        /// <summary>Starts the renewals once per process; later calls do nothing.</summary>
        public static void Register()
        {
            if (_timer != null) return;
            var timer = new Timer(_ => { _ = LicenseManager.RefreshAsync(); }, null, Interval, Interval);
            if (Interlocked.CompareExchange(ref _timer, timer, null) != null) timer.Dispose();
        }
    }
}
