using SELTELOR.ViewSheetManager.Core.Mvvm;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>One choice in a CSV column's map-to dropdown; null Column means "(ignore)".</summary>
public sealed class ColumnOption
{
    /// <summary>
    /// A null column makes the "(ignore)" option.
    /// </summary>
    public ColumnOption(Grid.GridColumn column) { Column = column; }
    public Grid.GridColumn Column { get; }
    public string Label => Column?.Header ?? "(ignore)";
    /// <summary>
    /// The label is returned so that a dropdown showing this object as plain text shows the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One row of the CSV column-mapping list: a header, its map-to choice, and a sample.</summary>
public sealed class CsvMappingRow : ObservableObject
{
    private ColumnOption _target;
    public CsvMappingRow(string header, string sample, IReadOnlyList<ColumnOption> options, ColumnOption target)
    {
        Header = header;
        Sample = sample;
        Options = options;
        // The initial target is set on the field, so construction raises no change notice.
        _target = target;
    }
    public string Header { get; }
    public string Sample { get; }
    public IReadOnlyList<ColumnOption> Options { get; }
    public ColumnOption Target { get => _target; set => SetProperty(ref _target, value); }
}
