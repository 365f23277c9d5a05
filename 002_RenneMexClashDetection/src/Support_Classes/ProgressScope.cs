/*
 * Tracks one user-facing operation as a chain of nested scopes on the current async flow, with at
 * most one progress window shared by the whole chain. The constructor links to the scope held in
 * the AsyncLocal slot and borrows its window. If no ancestor has a window and showProgress is set,
 * it creates and owns one, then becomes the current scope. Report, Step and Update feed counts
 * into the scope's own state and repaint the shared window with its stage text. Dispose passes
 * cancellation to the parent and restores the parent as current; a window owner also closes the
 * window and raises Finished.
 */
using RenneMex.Clash_Detection.UI;
using SELTELOR.UI;
using System;
using System.Diagnostics;
using System.Threading;
using Autodesk.Navisworks.Api;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>One user-facing operation with a single window; nested scopes publish stages only.</summary>
    public sealed class ProgressScope : IDisposable
    {
        /// <summary>
        /// AsyncLocal keeps the current scope per async flow, so awaited continuations still see
        /// their enclosing scope while unrelated flows do not.
        /// </summary>
        private static readonly AsyncLocal<ProgressScope> _current = new AsyncLocal<ProgressScope>();
        public static ProgressScope Current { get { return _current.Value; } }
        public static event Action<string> Finished;
        /// <summary>
        /// Rises by one each time a root scope ends canceled, so a value read before an operation
        /// differs afterwards only if such a cancel happened.
        /// </summary>
        public static int CancellationGeneration { get; private set; }

        readonly ProgressScope _parent;
        readonly Document _document;
        readonly string _fileName;
        readonly string _title;
        string _stage;
        SELTELOR.UI.OperationProgress _window;
        readonly Stopwatch _elapsed = Stopwatch.StartNew();
        readonly OperationProgress _state = new OperationProgress();
        bool _disposed;
        bool _ownsWindow;

        public ProgressScope(string title, string message, bool showProgress = false)
        {
            _title = title;
            _stage = message;
            _document = Autodesk.Navisworks.Api.Application.MainDocument;
            _fileName = _document?.FileName;
            _parent = _current.Value;
            _window = _parent?._window;
            if (_window == null && showProgress)
            {
                _window = new SELTELOR.UI.OperationProgress(title, true, "SELTELOR", RenneMex.UI.Branding.LogoBytes);
                _ownsWindow = true;
            }
            _current.Value = this;
            Publish();
        }

        public bool DocumentIsCurrent
        {
            get
            {
                // Checks both the document reference and its file name captured at construction,
                // so switching documents or a different file in the same document both count as a
                // change. Any exception while reading is treated as a change.
                try { return ReferenceEquals(_document, Autodesk.Navisworks.Api.Application.MainDocument)
                        && _document?.FileName == _fileName; }
                catch { return false; }
            }
        }

        public bool IsCanceled
        {
            get
            {
                // Copies a window cancel, a parent cancel or a document change into _state, so
                // later reads and the parent see it. After Dispose only _state is consulted.
                if (!_disposed &&
                    ((_window != null && _window.CancellationRequested) ||
                     (_parent != null && _parent._state.CancellationRequested) || !DocumentIsCurrent))
                    _state.Cancel();
                return _state.CancellationRequested;
            }
        }

        /// <summary>Direct user cancellation; does not treat a document switch as a cancellation.</summary>
        public bool CancellationRequested
        {
            get { return (_window != null && _window.CancellationRequested) || _state.CancellationRequested; }
        }

        public void ThrowIfCancellationRequested()
        {
            if (IsCanceled)
                throw new OperationCanceledException(_title + " stopped after the current item.");
        }

        public void Report(int processed, int total, string stage = null)
        {
            _state.Report(processed, total);
            if (stage != null) _stage = stage;
            Publish();
        }

        /// <summary>One more item done of the same total.</summary>
        public void Step() => Report(_state.Processed + 1, _state.Total);

        void Publish()
        {
            if (_disposed || _window == null) return;
            _window.Report(_state.Processed, _state.Total,
                _stage + (_state.Total > 0 ? " | " + _state.Remaining + " remaining" : "") +
                " | elapsed " + _elapsed.Elapsed.ToString("hh\\:mm\\:ss") +
                "\nCancel stops after the current item. Completed work is kept.");
        }

        public void Update(double fraction)
        {
            if (_disposed || !LengthUnits.IsFinite(fraction)) return;
            // Clamps the fraction and maps it onto a 0 to 100 scale: 0.375 reports 37 of 100, and
            // 1.4 reports 100.
            _state.Report((int)(Math.Max(0, Math.Min(1, fraction)) * 100), 100);
            Publish();
        }

        public void BeginSubOperation(double fractionOfRemaining, string message)
        {
            _stage = message;
            Publish();
        }
        public void EndSubOperation() { _parent?.Publish(); }

        public void Dispose()
        {
            if (_disposed) return;
            bool canceled = IsCanceled;
            _disposed = true;
            // Cancellation flows upward, so the enclosing operation also stops after its current
            // item.
            if (canceled) _parent?._state.Cancel();
            // Restores the parent only while this scope is still current, so a scope disposed out
            // of order leaves the slot untouched.
            if (ReferenceEquals(_current.Value, this)) _current.Value = _parent;
            PerformanceDiagnostics.Record(_title, _elapsed.Elapsed.TotalMilliseconds, _state.Processed);
            if (_ownsWindow)
            {
                try { _window?.Dispose(); }
                catch (Exception ex) { ClashManager.LogError(ex); }
                // Finished is raised only for window owners that had a total, and the summary says
                // "Stopped" when canceled or when fewer items were processed than the total.
                if (_window != null && _state.Total > 0)
                {
                    string summary = _title + ": " + _state.Processed + " / " + _state.Total +
                        " processed. " + (canceled || _state.Processed < _state.Total
                            ? "Stopped; completed work is kept." : "Finished.");
                    try { Finished?.Invoke(summary); }
                    catch (Exception ex) { ClashManager.LogError(ex); }
                }
            }
            else _parent?.Publish();
            // Only root scopes bump the generation; nested cancels reach the root through the
            // parent chain first.
            if (_parent == null && canceled) CancellationGeneration++;
            _window = null;
        }
    }
}
