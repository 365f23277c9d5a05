using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Licensing;

namespace SELTELOR.ViewSheetManager.Commands;

/// <summary>
/// Ribbon entry point. Checks the license and then shows the manager.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class OpenManagerCommand : IExternalCommand
{
    /// <summary>
    /// Created once per process; AppStoreLicensingService memos and cooldowns persist across ribbon
    /// clicks.
    /// </summary>
    private static readonly ILicensingService Licensing = LicensingServiceFactory.Create();

    public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            var app = commandData.Application;
            // The window needs an active project document, so deny here rather than show a
            // window full of disabled controls. Deliberately not a Result.Failed — nothing to
            // roll back.
            if (app.ActiveUIDocument is null)
            {
                TaskDialog.Show("EZ View & Sheet Manager", "Open a Revit project first.");
                return Result.Cancelled;
            }

            // LoginUserId is empty when nobody is signed in, which yields NoUser.
            var license = Licensing.Check(app.Application.LoginUserId);
            if (!license.IsUsable)
            {
                // Statuses with an empty message close without a dialog.
                if (!string.IsNullOrEmpty(license.Message))
                {
                    TaskDialog.Show("EZ View & Sheet Manager", license.Message);
                }
                return Result.Cancelled;
            }

            ManagerWindowHost.Show(app, license);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("Opening the manager failed.", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
