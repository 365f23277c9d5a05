/*
 * Host view that, once loaded, subscribes to generation completion and starts the main view
 * model's initialization. After each generation it brings the hosting pane to the front once the
 * UI is idle. A logo click opens the tutorial help.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EZSearchSets.Navisworks;
using EZSearchSets.Utilities;
using EZSearchSets.ViewModels;
using SELTELOR.Tutorials;

namespace EZSearchSets.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void TutorialLogo_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled first, so the click does not also reach parent elements.
            e.Handled = true;
            TutorialHelp.Open("ez-search-sets");
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed at once, so a later Loaded event never subscribes again or reruns
            // initialization.
            Loaded -= OnLoaded;
            // Nothing is wired up unless the DataContext is a MainViewModel.
            if (DataContext is not MainViewModel vm) return;
            vm.Generate.GenerationCompleted += OnGenerationCompleted;
            // Exceptions are caught and logged here because an async void handler has no caller to
            // observe them.
            try { await vm.InitializeAsync(); } catch (Exception ex) { Logger.Error("Initialization failed", ex); }
        }

        private void OnGenerationCompleted(object sender, EventArgs e)
        {
            // Queued at ApplicationIdle, so the host is raised after pending UI work has finished.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source)
                    EZSearchSetsPane.BringHostToFront(System.Windows.Forms.Control.FromChildHandle(source.Handle));
            }));
        }
    }
}
