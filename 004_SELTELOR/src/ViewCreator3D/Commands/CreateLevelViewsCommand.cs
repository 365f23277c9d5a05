using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTELOR.ViewCreator3D.Licensing;
using SELTELOR.ViewCreator3D.Logging;
using SELTELOR.ViewCreator3D.Views;

namespace SELTELOR.ViewCreator3D.Commands;

/// <summary>The "3D Views by Level" button: checks the licence, then opens the 3D View Creator.</summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class CreateLevelViewsCommand : IExternalCommand
{
    private const string Title = "EZ 3D View Creator";

    /// <summary>One service for the Revit session.</summary>
    private static readonly ILicensingService Licensing = LicensingServiceFactory.Create();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication uiApp = commandData.Application;
            UIDocument? uiDoc = uiApp.ActiveUIDocument;
            Document? doc = uiDoc?.Document;
            if (doc is null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a Revit project first.");
                return Result.Cancelled;
            }

            LicenseStatus status = Licensing.Check(uiApp.Application.LoginUserId);
            if (!status.IsUsable)
            {
                if (!string.IsNullOrEmpty(status.Message))
                    TaskDialog.Show(Title, status.Message);
                return Result.Cancelled;
            }

            // The window runs its own transactions, so it is shown modally while the command waits.
            var window = new ViewWindow(doc, (uiDoc!.ActiveView as View3D)!);
            new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("Opening the 3D View Creator failed.", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
