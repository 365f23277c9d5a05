/*
 * Snapshots the main document, its file name and the active view's redlines at construction.
 * Restore writes those redlines back only while the same document, under the same file name, is
 * still the main one.
 */
using Autodesk.Navisworks.Api;
using System;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Support_Classes
{
    // Puts back the viewpoint redlines captured on creation when disposed.
    public sealed class ViewpointMarkupScope : IDisposable
    {
        private readonly Document _document = Application.MainDocument;
        private readonly string _fileName = Application.MainDocument?.FileName;
        private readonly string _redlines = Application.MainDocument?.ActiveView?.GetRedlines();

        public void Restore()
        {
            if (!ReferenceEquals(_document, Application.MainDocument)) return;
            // Does nothing if another document became main, the file was renamed, or no redlines
            // were captured; otherwise a missing view or rejected redlines throws.
            if (_document?.FileName != _fileName || _redlines == null) return;
            if (_document.ActiveView == null || !_document.ActiveView.TrySetRedlines(_redlines))
                throw new InvalidOperationException("Could not restore the current viewpoint markup.");
        }

        public void Dispose()
        {
            // Restore failures are logged rather than rethrown from Dispose.
            try { Restore(); }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }
    }
}
