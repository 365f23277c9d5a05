/*
 * Keeps clash display styling out of saved models by tracking whichever document is currently the
 * main one. When that document is saved, it resets the clash view setting and restores the base
 * appearance. EnsureAttached adds a one-time handler for main-document switches, then moves the
 * save and rename handlers onto the current document. Each switch and each rename clears the view
 * service's display cache. Listeners to BaseAppearanceRestored learn when a save has reset the
 * view.
 */
using Autodesk.Navisworks.Api;
using RenneMex.Clash_Detection.UI;
using RenneMex.Properties;
using System;
using Wpf = System.Windows;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class ModelSaveGuard
    {
        /// <summary>
        /// The document whose save and rename events are currently subscribed; it is compared by
        /// reference with the main document to detect a switch.
        /// </summary>
        private static Document _document;
        private static bool _initialized;

        public static event Action BaseAppearanceRestored;

        public static void EnsureAttached()
        {
            // Subscribes to main-document changes only on the first call, so repeated calls don't
            // stack handlers.
            if (!_initialized)
            {
                Application.MainDocumentChanged += DocumentChanged;
                _initialized = true;
            }
            var current = Application.MainDocument;
            // Returning early when the document is unchanged keeps the display cache from being
            // cleared on every call.
            if (ReferenceEquals(current, _document)) return;

            if (_document != null)
            {
                try
                {
                    _document.FileSaving -= FileSaving;
                    _document.FileNameChanged -= FileNameChanged;
                }
                catch (Exception ex) { ClashManager.LogError(ex); }
            }

            _document = current;
            ClashViewService.ClearDisplayCache();
            if (_document != null)
            {
                _document.FileSaving += FileSaving;
                _document.FileNameChanged += FileNameChanged;
            }
        }

        static void FileNameChanged(object sender, EventArgs args) => ClashViewService.ClearDisplayCache();
        static void DocumentChanged(object sender, EventArgs args) => EnsureAttached();

        static void FileSaving(object sender, FileSaveEventArgs args)
        {
            // Ignores saves raised by a document other than the tracked one, saves after the main
            // document has moved on, and documents with no models loaded.
            if (!ReferenceEquals(sender, _document) ||
                !ReferenceEquals(_document, Application.MainDocument) ||
                _document.Models.Count == 0)
                return;
            try
            {
                Settings.Default.ClashView = 0;
                ClashViewService.RestoreBaseAppearance();
                Settings.Default.Save();
                BaseAppearanceRestored?.Invoke();
            }
            catch (Exception ex)
            {
                // The failure is logged and shown to the user, but args is left untouched, so the
                // save itself goes ahead.
                ClashManager.LogError(ex);
                Wpf.MessageBox.Show(
                    "SELTELOR could not restore the regular appearance before saving. " +
                    "Check the model appearance and save again.\n\n" + ex.Message,
                    "Model appearance",
                    Wpf.MessageBoxButton.OK,
                    Wpf.MessageBoxImage.Hand);
            }
        }
    }
}
