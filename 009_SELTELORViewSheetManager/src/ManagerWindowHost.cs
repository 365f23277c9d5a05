using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;
using SELTELOR.ViewSheetManager.Core.ViewModels;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.Services;
using SELTELOR.ViewSheetManager.UI;

namespace SELTELOR.ViewSheetManager;

/// <summary>
/// The composition root: the Revit queue and gateways, the dialogs and the settings file behind one
/// <see cref="MainViewModel"/>, shown in a window on its own thread so Revit stays responsive.
/// </summary>
public static class ManagerWindowHost
{
    private static readonly RevitTaskQueue Queue = new();
    private static MainWindow? _window;

    /// <summary>Runs on Revit's thread. A second click brings the open window to the front.</summary>
    public static void Show(UIApplication app, LicenseStatus license)
    {
        Queue.Initialize();
        if (_window != null)
        {
            _window.Dispatcher.BeginInvoke(() => _window?.Activate());
            return;
        }

        var thread = new Thread(() =>
        {
            // The first load awaits before Dispatcher.Run(): it must come back to this thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            var dialogs = new WpfDialogService();
            MainViewModel viewModel = CreateViewModel(Queue, dialogs, new JsonSettingsRepository(), license);
            var window = new MainWindow(viewModel);
            dialogs.Owner = window;
            window.Closed += (_, __) =>
            {
                _window = null;
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            };
            _window = window;
            window.Show();
            _ = InitializeSafe(viewModel);
            Dispatcher.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>Joins the gateways, all running through <paramref name="queue"/>, to the tabs.</summary>
    public static MainViewModel CreateViewModel(RevitTaskQueue queue, IDialogService dialogs, ISettingsRepository settings, LicenseStatus license) =>
        new(new RevitProjectGateway(queue), new RevitDocumentationGateway(queue), new RevitSheetGateway(queue),
            new RevitViewGateway(queue), new RevitViewportGateway(queue), dialogs, settings, license);

    private static async Task InitializeSafe(MainViewModel viewModel)
    {
        try { await viewModel.InitializeAsync(); }
        catch (Exception ex) { Log.Error("Loading the project failed.", ex); }
    }
}
