/*
 * Shows the shared PerformanceDiagnostics timing summary in a grid. A DispatcherTimer re-reads it
 * every second once the window has loaded, and the timer is stopped and detached when the window
 * closes. The Recording checkbox sets the static Enabled flag and persists it in user settings.
 * Clear, copy and export all act on the same diagnostics store. Copy and export failures are
 * logged and shown in the Status text rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.UI;
using Microsoft.Win32;
namespace RenneMex.Clash_Detection.UI
{
    public partial class PerformanceWindow : Window
    {
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so Refresh can assign grid and text properties
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public PerformanceWindow()
        {
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            // The saved setting is pushed into the static flag on construction, so opening the
            // window resets recording to the persisted preference.
            PerformanceDiagnostics.Enabled = Properties.Settings.Default.PerformanceDiagnosticsEnabled;
            Recording.IsChecked = PerformanceDiagnostics.Enabled;
            _refresh.Tick += Refresh;
            Loaded += delegate { _refresh.Start(); };
            // Populates the grid and status immediately instead of leaving them blank until the
            // first tick.
            Refresh(null, EventArgs.Empty);
        }

        private void Refresh(object sender, EventArgs e)
        {
            SummaryGrid.ItemsSource = PerformanceDiagnostics.Summary();
            var count = PerformanceDiagnostics.Snapshot().Count;
            Status.Text = count == 0 ? "No timings yet. Enable recording and select clashes, refresh lists, group tests, or build a report." : $"{count} / 500 timings retained. 95% of retained timings are at or below the 95th % duration.";
        }

        private void RecordingChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as off.
            PerformanceDiagnostics.Enabled = Recording.IsChecked == true;
            Properties.Settings.Default.PerformanceDiagnosticsEnabled = PerformanceDiagnostics.Enabled;
            Properties.Settings.Default.Save();
            Refresh(null, EventArgs.Empty);
        }

        private void Clear(object sender, RoutedEventArgs e)
        {
            PerformanceDiagnostics.Clear();
            Refresh(null, EventArgs.Empty);
        }

        private void CopyCsv(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard; the catch
                // below reports it instead of crashing the window.
                Clipboard.SetText(PerformanceDiagnostics.ExportCsv());
                Status.Text = "Timings copied.";
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                Status.Text = "Could not copy timings: " + ex.Message;
            }
        }

        private void ExportCsv(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "RenneMex-timings.csv" };
                // Cancelling the dialog leaves the Status text unchanged.
                if (dialog.ShowDialog(this) != true) return;
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                System.IO.File.WriteAllText(dialog.FileName, PerformanceDiagnostics.ExportCsv(), new System.Text.UTF8Encoding(true));
                Status.Text = "Timings exported.";
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                Status.Text = "Could not export timings: " + ex.Message;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _refresh.Stop();
            // Detaching the handler as well as stopping the timer leaves no tick running Refresh
            // against a closed window.
            _refresh.Tick -= Refresh;
            base.OnClosed(e);
        }

        private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    }
}
