using System.Windows;
using SELTELOR.UI;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.ViewModels;

namespace SELTELOR.ViewSheetManager.UI;

/// <summary>The manager window: the tabs on the left, the current page beside them.</summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        PluginWindow.Initialize(this, "EZ View & Sheet Manager", "Views and sheets from tables and parameters");
        Closing += (_, __) =>
        {
            // Every tab's inputs are kept for the next session; a failure only costs those inputs.
            try { viewModel.AutoSaveInputs(); }
            catch (Exception ex) { Log.Error("Saving the inputs failed.", ex); }
        };
    }
}
