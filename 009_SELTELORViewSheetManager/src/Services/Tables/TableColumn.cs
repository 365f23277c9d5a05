using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services.Tables;

/// <summary>
/// One column: how to present it, how to read it from an element, and how to write it.
/// </summary>
public class TableColumn
{
    private readonly Func<Element, TableContext, string?>? _read;
    private readonly Func<Element, TableContext, string?>? _lock;
    private readonly Func<Element, string, TableContext, string?>? _write;

    public TableColumn(ColumnInfo info, Func<Element, TableContext, string?>? read, Func<Element, string, TableContext, string?>? write = null, Func<Element, TableContext, string?>? lockReason = null)
    {
        Info = info;
        _read = read;
        _write = write;
        _lock = lockReason;
        // A column without a writer is forced read-only on the shared ColumnInfo, which also
        // silences its lock reason.
        if (write == null)
        {
            info.IsReadOnly = true;
        }
    }

    public ColumnInfo Info { get; }
    public string Key => Info.Key;

    public string Read(Element e, TableContext ctx)
    {
        // Requires a reader; a null read result becomes an empty string so every cell has text.
        return _read!.Invoke(e, ctx) ?? string.Empty;
    }

    /// <summary>Why the cell cannot be edited, or null when it can.</summary>
    public string? Lock(Element e, TableContext ctx)
    {
        // Read-only columns report no lock reason, so the table shows them as read-only rather
        // than as individually locked cells.
        return Info.IsReadOnly ? null : _lock?.Invoke(e, ctx);
    }

    /// <summary>Writes a value; returns a failure message or null.</summary>
    public string? Write(Element e, string? value, TableContext ctx)
    {
        if (_write == null)
        {
            return $"{Info.Header} is read-only.";
        }
        // The lock is rechecked at write time, so a template or read-only state that changed after
        // loading still blocks the write.
        var locked = Lock(e, ctx);
        return locked ?? _write(e, value!, ctx);
    }

    /// <summary>
    /// A column over a <see cref="ParameterDescriptor"/>. The descriptor is matched to each element
    /// when the column reads, writes or checks its lock.
    /// </summary>
    public static TableColumn ForParameter(ColumnInfo info, ParameterDescriptor d)
    {
        // The parameter is looked up again on every call rather than once, because each element
        // carries its own parameter instance.
        return new(info,
            read: (e, ctx) => ParameterText.Read(ctx.Doc, ParameterService.Find(e, d)),
            write: (e, v, ctx) => ParameterText.Write(ctx.Doc, ParameterService.Find(e, d), v),
            lockReason: (e, ctx) => ParameterLock(e, ParameterService.Find(e, d), ctx));
    }

    public static string? ParameterLock(Element e, Parameter? p, TableContext ctx)
    {
        // Checks run in order: missing parameter, template control, then Revit's own read-only
        // flag; the first match is the reason.
        if (p == null)
        {
            return "Not available for this element.";
        }
        if (ctx.ControllingTemplate(e as View, p.Id.ToLong()) is { } template)
        {
            return $"Controlled by view template \"{template}\". Change it in the template, or remove the template.";
        }
        return p.IsReadOnly ? "Read-only for this element." : null;
    }
}
