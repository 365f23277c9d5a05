using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace EZSearchSets.Utilities
{
    /// <summary>
    /// Gives the dispatcher a turn while a long loop is running on it, at most once every
    /// SliceMilliseconds, so the host application stays responsive.
    /// </summary>
    public sealed class UiYield
    {
        public const int SliceMilliseconds = 35;

        /// <summary>
        /// The stopwatch starts at construction, so the first yield can happen 35 ms after the
        /// instance is created.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public bool IsDue => _watch.ElapsedMilliseconds >= SliceMilliseconds;

        public async Task MaybeYieldAsync()
        {
            if (!IsDue) return;
            // Background priority lets input and rendering run before the loop continues.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The timer restarts only after a real yield, so yields happen at most every 35 ms of
            // work.
            _watch.Restart();
        }
    }
}
