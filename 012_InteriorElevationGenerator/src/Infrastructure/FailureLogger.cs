/*
 * Handles Revit failures raised while a transaction commits. Attach installs the logger as that
 * transaction's failures preprocessor, and Revit then passes the batch of messages to
 * PreprocessFailures. Warnings are logged and deleted one at a time. The first message of any
 * higher severity is stored in LastError and ends processing with a rollback. Logged counts each
 * message examined, including the one that caused the rollback, so callers can read both values
 * after commit returns.
 */
using System;
using Autodesk.Revit.DB;

namespace InteriorElevationGenerator.Infrastructure
{
    /// <summary>
    /// Records Revit failures instead of letting them reach the user.
    /// Warnings are logged and dismissed; anything worse is logged and the transaction rolled back.
    /// </summary>
    internal sealed class FailureLogger : IFailuresPreprocessor
    {
        private readonly string _context;
        public int Logged { get; private set; }
        public string LastError { get; private set; }

        public FailureLogger(string context)
        {
            _context = context;
        }

        public void Attach(Transaction transaction)
        {
            // The options must be read, changed and written back; changing the returned copy alone
            // has no effect on the transaction.
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(this);
            // Clearing after rollback discards the rolled-back failures instead of leaving them to
            // be reported afterwards, and the next two settings keep Revit from showing a modal
            // failure dialog or delaying warnings.
            options.SetClearAfterRollback(true);
            options.SetDelayedMiniWarnings(false);
            options.SetForcedModalHandling(false);
            transaction.SetFailureHandlingOptions(options);
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var failure in accessor.GetFailureMessages())
            {
                var severity = failure.GetSeverity();
                string description = Describe(failure);
                Logged++;

                if (severity == FailureSeverity.Warning)
                {
                    Log.Info("Revit warning (" + _context + "), dismissed: " + description);
                    accessor.DeleteWarning(failure);
                    continue;
                }

                // Only the first non-warning is acted on; returning here leaves any later messages
                // in the batch unlogged and uncounted.
                LastError = failure.GetDescriptionText();
                Log.Warn($"Revit {severity.ToString().ToLowerInvariant()} ({_context}), rolled back: {description}");
                return FailureProcessingResult.ProceedWithRollBack;
            }
            return FailureProcessingResult.Continue;
        }

        private static string Describe(FailureMessageAccessor f)
        {
            string text;
            // Each accessor call is guarded on its own, so failing to read element ids still keeps
            // the description, giving text such as "description [elements 123, 456]".
            try { text = f.GetDescriptionText(); } catch (Exception) { text = "(no description)"; }
            try
            {
                var ids = f.GetFailingElementIds();
                if (ids.Count > 0)
                {
                    text = text + " [elements " + string.Join(", ", System.Linq.Enumerable.Select(ids, id => id.Value)) + "]";
                }
            }
            catch (Exception) { }
            return text;
        }
    }
}
