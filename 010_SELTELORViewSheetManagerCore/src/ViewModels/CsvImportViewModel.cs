/*
 * Holds a parsed CSV table as rows of string arrays and lets the user pick, for each source
 * column, a target grid column or none. The constructor builds the option list and initial
 * mappings; toggling the header flag rebuilds the mappings and refreshes the row count. Both
 * commands hand this object and a true or false result to the supplied close callback. BuildRows
 * then converts the data rows using whatever mappings are current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Mvvm;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>CSV import step: match source columns to the target sheet's parameters.</summary>
public sealed class CsvImportViewModel : ObservableObject
{
    private readonly List<string[]> _data;
    private readonly Action<CsvImportViewModel, bool> _close;
    private bool _firstRowIsHeader = true;

    public CsvImportViewModel(
        string fileName,
        List<string[]> data,
        IReadOnlyList<GridColumn> targets,
        Action<CsvImportViewModel, bool> close)
    {
        FileName = fileName;
        _data = data;
        _close = close;

        Targets = targets;
        // The option wrapping null lets a column stay unmapped, and it is the one picked when
        // automatic matching yields null.
        var options = new List<ColumnOption> { new(null) };
        options.AddRange(targets.Select(t => new ColumnOption(t)));
        Options = options;

        Mappings = new List<CsvMappingRow>();
        BuildMappings();

        ImportCommand = new RelayCommand(() => _close(this, true),
            () => Mappings.Any(m => m.Target?.Column is not null));
        CancelCommand = new RelayCommand(() => _close(this, false));
    }

    public string FileName { get; }
    public IReadOnlyList<GridColumn> Targets { get; }
    public IReadOnlyList<ColumnOption> Options { get; }

    public List<CsvMappingRow> Mappings { get; private set; }

    public RelayCommand ImportCommand { get; }
    public RelayCommand CancelCommand { get; }

    public bool FirstRowIsHeader
    {
        get => _firstRowIsHeader;
        set { if (SetProperty(ref _firstRowIsHeader, value)) BuildMappings(); }
    }

    /// <summary>
    /// Five rows with a header give 4; with no data the result is 0, not -1.
    /// </summary>
    public int RowCount => Math.Max(0, _data.Count - (_firstRowIsHeader ? 1 : 0));

    private void BuildMappings()
    {
        // The widest row sets the column count, so rows of 3 and 5 cells produce 5 mappings.
        int width = _data.Count == 0 ? 0 : _data.Max(r => r.Length);
        List<string> headers = Enumerable.Range(0, width)
            .Select(i => _firstRowIsHeader && _data.Count > 0 && i < _data[0].Length
                        ? _data[0][i]
                        : $"Column {i + 1}")
            .ToList();

        // With a header row, auto-match columns by name.
        // Without one, position N maps to the Nth target.
        IReadOnlyList<GridColumn?> auto = _firstRowIsHeader
            ? ColumnMapping.AutoMap(headers, Targets)
            : headers.Select((_, i) => i < Targets.Count ? Targets[i] : null).ToList();

        // The preview value comes from the first data row, or is empty when there is none.
        var sampleRow = _data.Skip(_firstRowIsHeader ? 1 : 0).FirstOrDefault() ?? Array.Empty<string>();

        // First throws if an automatic match is not null and is not one of Targets by reference.
        Mappings = headers.Select((h, i) => new CsvMappingRow(
            h,
            i < sampleRow.Length ? sampleRow[i] : string.Empty,
            Options,
            Options.First(o => ReferenceEquals(o.Column, auto[i]))))
            .ToList();

        OnPropertyChanged(nameof(Mappings));
        OnPropertyChanged(nameof(RowCount));
        // This is null-conditional because the constructor runs BuildMappings before ImportCommand
        // is assigned.
        ImportCommand?.RaiseCanExecuteChanged();
    }

    public List<GridRow> BuildRows(Func<GridRow> newRow)
    {
        var rows = new List<GridRow>();
        foreach (string[] cells in _data.Skip(_firstRowIsHeader ? 1 : 0))
        {
            // Rows whose cells are all blank produce no grid row.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;

            GridRow row = newRow();
            for (int i = 0; i < Mappings.Count && i < cells.Length; i++)
            {
                GridColumn? target = Mappings[i].Target?.Column;
                if (target is not null)
                    row.TrySet(target.Id, cells[i].Trim());
            }
            rows.Add(row);
        }
        return rows;
    }
}
