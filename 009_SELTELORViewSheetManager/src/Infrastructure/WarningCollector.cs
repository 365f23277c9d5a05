using Autodesk.Revit.DB;

namespace SELTELOR.ViewSheetManager.Infrastructure;

/// <summary>
/// Silently dismisses Revit warnings raised inside a transaction so a single benign warning
/// (for example "view already on sheet") cannot abort a whole batch operation.
/// </summary>
public sealed class WarningCollector : IFailuresPreprocessor
{
    public List<string> Warnings { get; } = new();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (var message in failuresAccessor.GetFailureMessages())
        {
            if (message.GetSeverity() == FailureSeverity.Warning)
            {
                Warnings.Add(message.GetDescriptionText());
                // Only warnings are removed; errors stay and go through Revit's normal handling.
                failuresAccessor.DeleteWarning(message);
            }
        }

        // Continue lets the transaction commit with the remaining failures left to Revit.
        return FailureProcessingResult.Continue;
    }

    /// <summary>
    /// Starts a transaction that surfaces warnings through this collector instead of the
    /// Revit warning dialog.
    /// </summary>
    public static Transaction Start(Document doc, string name, WarningCollector collector)
    {
        var transaction = new Transaction(doc, name);
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(collector);
        // Failures are cleared after a rollback rather than kept to be shown again.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        // The caller owns the returned open transaction and must commit or roll it back.
        transaction.Start();
        return transaction;
    }
}
