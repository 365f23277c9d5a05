using System.Diagnostics;
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Infrastructure;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services.Tables;

/// <summary>Reads an element table and writes its edits back as one undoable batch. Subclasses supply the elements and the <see cref="FixedColumns"/>.</summary>
public abstract class TableService
{
    /// <summary>Largest number of elements sampled to discover parameters.</summary>
    const int ParameterSample = 300;

    private readonly ParameterService _parameters = new();

    protected TableService() { }

    protected abstract string UndoName { get; }

    /// <summary>Key of the column whose values must stay unique; its edits pass through a temporary value first.</summary>
    protected abstract string UniqueKey { get; }

    /// <summary>The elements the table lists, with or without view templates.</summary>
    protected abstract IEnumerable<Element> Elements(Document doc, bool includeTemplates);

    /// <summary>The service's own properties — the ones it has always shown.</summary>
    protected abstract IEnumerable<TableColumn> FixedColumns(Document doc);

    /// <summary>Built-in parameters the fixed columns already show — dropped from discovery to avoid duplicate columns.</summary>
    protected abstract ISet<BuiltInParameter> CoveredParameters { get; }

    /// <summary>Whether a discovered column appears in a table the user has not configured. Off by default.</summary>
    protected virtual bool DefaultVisible(ParameterDescriptor d) => false;

    // ---- schema ------------------------------------------------------------

    /// <summary>The columns for this project: the service's own, then every parameter on the elements.</summary>
    public List<TableColumn> Columns(Document doc)
    {
        var columns = FixedColumns(doc).ToList();

        // Only the first 300 non-template elements are sampled, so a parameter present only on
        // later elements gets no column.
        var sample = Elements(doc, includeTemplates: false).Take(ParameterSample).ToList();
        var covered = new HashSet<long>(CoveredParameters.Select(b => (long)b));
        var discovered = _parameters.DiscoverOn(sample).Where(d => !d.BuiltInId.HasValue || !covered.Contains(d.BuiltInId.Value)).ToList();

        // Instance and type parameters can share a name; such names get their origin in the header.
        var duplicates = new HashSet<string>(
            discovered.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key),
            StringComparer.OrdinalIgnoreCase);

        foreach (var d in discovered)
        {
            var info = new ColumnInfo
            {
                Key = d.Key,
                Header = duplicates.Contains(d.Name) ? $"{d.Name} ({d.Origin})" : d.Name,
                IsParameter = true,
                IsReadOnly = d.IsReadOnly,
                DefaultVisible = DefaultVisible(d),
                Choices = d.IsYesNo ? new[] { "Yes", "No" } : Array.Empty<string>(),
                Description = $"{d.Origin} parameter",
            };
            var column = TableColumn.ForParameter(info, d);
            // Repeats the read-only setting already given in the initializer.
            if (d.IsReadOnly)
            {
                info.IsReadOnly = true;
            }
            columns.Add(column);
        }
        return columns;
    }

    /// <summary>Snapshot of the table: one row per element in scope, with every column's text and lock reason.</summary>
    public TableData Load(Document doc, IReadOnlyCollection<string> keys, bool includeTemplates)
    {
        var columns = Columns(doc);
        var wanted = new HashSet<string>(keys, StringComparer.Ordinal);
        // Only requested columns are read, but the returned schema still lists every column so the
        // user can enable others.
        var fetched = columns.Where(c => wanted.Contains(c.Key)).ToList();
        var ctx = new TableContext(doc);

        var data = new TableData { Columns = columns.Select(c => c.Info).ToList() };

        foreach (var e in Elements(doc, includeTemplates))
        {
            // Values and Locks hold entries only for fetched columns; locks are added only when a
            // reason exists.
            var record = new TableRecord { ElementId = e.Id.ToLong() };
            foreach (var c in fetched)
            {
                record.Values[c.Key] = c.Read(e, ctx);
                var locked = c.Lock(e, ctx);
                if (locked != null)
                {
                    record.Locks[c.Key] = locked;
                }
            }
            data.Rows.Add(record);
        }
        return data;
    }

    // ---- writing -----------------------------------------------------------

    public ApplyResult Apply(Document doc, IReadOnlyList<CellChange> changes)
    {
        var watch = Stopwatch.StartNew();
        var result = new ApplyResult();
        // Keys must be unique across fixed and discovered columns, or building this dictionary
        // throws.
        var columns = Columns(doc).ToDictionary(c => c.Key);
        var ctx = new TableContext(doc);
        var collector = new WarningCollector();

        // Unique values must move out of the way before any other edit lands, because each of them may
        // collide with the value a later edit needs.
        var movesFirst = changes.Where(c => c.ColumnKey == UniqueKey).ToList();
        var everythingElse = changes.Where(c => c.ColumnKey != UniqueKey).ToList();

        // An entry here means the change is settled; a null value means success.
        var outcomes = new Dictionary<CellChange, string?>();

        // One Revit undo entry for the whole batch.
        using var group = new TransactionGroup(doc, UndoName);
        // The group folds the transaction below into a single undo entry when assimilated.
        group.Start();

        // One transaction; failed edits roll back as sub-transactions so it still commits.
        using (var tx = WarningCollector.Start(doc, UndoName, collector))
        {
            var originals = new Dictionary<CellChange, string?>();
            var restoreFailed = false;

            // First pass: every unique value is moved to a random temporary value so that swaps
            // such as A↔B cannot collide.
            foreach (var change in movesFirst)
            {
                var element = doc.GetElement(change.ElementId.ToElementId());
                if (element == null || !columns.TryGetValue(change.ColumnKey, out var column))
                {
                    outcomes[change] = "The element no longer exists.";
                    continue;
                }

                originals[change] = column.Read(element, ctx);
                // Twelve hex characters of a new GUID make the temporary value, e.g.
                // "EZ-TEMP-3f9a0c1b2d4e".
                var temp = "EZ-TEMP-" + Guid.NewGuid().ToString("N")[..12];
                // A change whose move fails is settled with that failure and skipped in the final
                // pass, so the element keeps its original value.
                if (Run(doc, () => column.Write(element, temp, ctx)) is { } moveFailure)
                {
                    outcomes[change] = moveFailure;
                }
            }

            foreach (var change in everythingElse)
            {
                // Second pass: other columns are written while the unique values are parked.
                outcomes[change] = WriteCell(doc, columns, ctx, change);
            }

            // Third pass: each parked value gets its requested value; only changes whose move
            // succeeded reach this loop.
            foreach (var change in movesFirst.Where(c => !outcomes.ContainsKey(c)))
            {
                var element = doc.GetElement(change.ElementId.ToElementId());
                // Indexing cannot fail here, because the first pass settles changes whose column
                // is missing.
                var column = columns[change.ColumnKey];
                var freeFailure = Run(doc, () => column.Write(element, change.Value, ctx));
                if (freeFailure != null)
                {
                    // Put the original back so the project is not left with a fake value.
                    if (Run(doc, () => column.Write(element, originals[change], ctx)) is { } restoreFailure)
                    {
                        Log.Warn($"Could not restore {column.Info.Header} of element {change.ElementId}: {restoreFailure}");
                        restoreFailed = true;
                    }
                }
                outcomes[change] = freeFailure;
            }

            // A failed commit discards all sub-transactions, so earlier per-change successes are
            // overwritten below.
            var status = restoreFailed ? tx.RollBack() : tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                // The whole batch is gone, so every change is reported as failed.
                foreach (var change in changes)
                {
                    outcomes[change] = $"Revit rolled the changes back ({status}).";
                }
            }
        }

        // Assimilate runs even when the commit failed; with nothing committed the undo entry holds
        // no changes.
        group.Assimilate();

        foreach (var change in changes)
        {
            // Every change should have an outcome by now; a missing one would count as success.
            outcomes.TryGetValue(change, out var message);
            result.Results.Add(new ChangeResult { Change = change, Success = message == null, Message = message });
        }
        // Duplicate warnings from repeated edits are logged once each.
        foreach (var warning in collector.Warnings.Distinct())
        {
            Log.Info($"{UndoName}: Revit warning: {warning}");
        }
        result.Duration = watch.Elapsed;
        Log.Info($"{UndoName}: {result.Applied} applied, {result.Failed} failed.");
        return result;
    }

    /// <summary>Writes one cell in its own sub-transaction. Returns a failure message, or null.</summary>
    private static string? WriteCell(Document doc, Dictionary<string, TableColumn> columns, TableContext ctx, CellChange change)
    {
        var element = doc.GetElement(change.ElementId.ToElementId());
        if (element == null)
        {
            return "The element no longer exists.";
        }
        if (!columns.TryGetValue(change.ColumnKey, out var column))
        {
            return "This column is not available in the current project.";
        }
        return Run(doc, () => column.Write(element, change.Value, ctx));
    }

    /// <summary>Runs <paramref name="write"/> in a sub-transaction. Returns its message (null on success) and keeps no change on failure.</summary>
    private static string? Run(Document doc, Func<string?> write)
    {
        using var sub = new SubTransaction(doc);
        sub.Start();
        try
        {
            var result = write();
            // A null message means success and the sub-transaction is committed; any message rolls
            // back only this edit.
            if (result == null)
            {
                sub.Commit();
            }
            else
            {
                sub.RollBack();
            }
            return result;
        }
        catch (System.Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException)
        {
            // Guards against rolling back a sub-transaction that never started or has already
            // ended.
            if (sub.HasStarted() && !sub.HasEnded())
            {
                sub.RollBack();
            }
            return ex.Message;
        }
    }
}
