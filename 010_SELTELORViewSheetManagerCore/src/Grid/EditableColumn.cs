using System.ComponentModel;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>
/// Text cells are edited freely; Choice cells are edited from a list.
/// </summary>
public enum GridColumnKind { Text, Choice }

/// <summary>
/// Done and Failed describe a row after an apply attempt.
/// </summary>
public enum RowState { Normal, Warning, Error, Done, Failed }

/// <summary>A grid column: what it holds and how it is edited. Id names the column in bindings.</summary>
public sealed class GridColumn
{
    private static int _next;

    public GridColumn(string key, string header, GridColumnKind kind, bool isReadOnly, IReadOnlyList<string>? choices, double width)
    {
        Id = "c" + Interlocked.Increment(ref _next);
        Key = key;
        Header = header;
        Kind = kind;
        IsReadOnly = isReadOnly;
        Choices = choices ?? Array.Empty<string>();
        Width = width;
    }

    public string Id { get; }

    /// <summary>The value the column shows (a parameter or property key).</summary>
    public string Key { get; }
    public string Header { get; }
    public GridColumnKind Kind { get; }
    public bool IsReadOnly { get; }
    public IReadOnlyList<string> Choices { get; }
    public double Width { get; }
    public string? Description { get; set; }
    public bool IsOptional { get; set; }

    /// <summary>Choices shown with a label other than their value.</summary>
    public IList<GridChoice> LabeledChoices { get; set; } = new List<GridChoice>();

    public override string ToString() => Header;
}

/// <summary>A choice of a choice column: the stored value and what the list shows.</summary>
public sealed class GridChoice
{
    public GridChoice(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }
    public override string ToString() => Label;
}

/// <summary>One cell, for selections: its row and column.</summary>
public sealed class GridCell
{
    public GridCell(GridRow row, GridColumn column)
    {
        Row = row;
        Column = column;
    }

    public GridRow Row { get; }
    public GridColumn Column { get; }
}

/// <summary>What a paste did.</summary>
public sealed class PasteResult
{
    public int RowsAdded { get; set; }
    public int CellsSet { get; set; }
    public int CellsSkipped { get; set; }
    public bool HeaderRowUsed { get; set; }
}

/// <summary>
/// One grid row: cell values by column id, with each cell's loaded value, so edits are dirty
/// until accepted; locked cells refuse edits; cells can carry an error.
/// </summary>
public sealed class GridRow : INotifyPropertyChanged
{
    private readonly Dictionary<string, string> _values = new();
    private readonly Dictionary<string, string> _loaded = new();
    private readonly Dictionary<string, string> _locks = new();
    private readonly Dictionary<string, string> _errors = new();
    private bool _isChecked = true;
    private RowState _state;
    private string _status = string.Empty;

    /// <param name="previewId">The element the row shows; 0 for a row of a new element.</param>
    public GridRow(long previewId = 0)
    {
        ElementId = previewId;
        Cells = new CellStates(this);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised with the column id after a cell's value changed.</summary>
    public event EventHandler<string>? ValueChanged;

    public string RowId { get; } = Guid.NewGuid().ToString("N");
    public long ElementId { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set { if (_isChecked != value) { _isChecked = value; Raise(nameof(IsChecked)); } }
    }

    public RowState State
    {
        get => _state;
        set { if (_state != value) { _state = value; Raise(nameof(State)); Raise(nameof(StatusSymbol)); } }
    }

    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value ?? string.Empty; Raise(nameof(Status)); } }
    }

    /// <summary>The mark the status column shows for the row's state.</summary>
    public string StatusSymbol => State switch
    {
        RowState.Error or RowState.Failed => "\u2716",
        RowState.Warning => "\u26A0",
        RowState.Done => "\u2714",
        _ => string.Empty
    };

    /// <summary>Per-cell state for styling: "dirty", "error", "locked" or empty, and Tips for tooltips.</summary>
    public CellStates Cells { get; }

    public string this[string id]
    {
        get => _values.TryGetValue(id, out string? v) ? v : string.Empty;
        set => TrySet(id, value);
    }

    /// <summary>Columns whose value differs from the loaded one.</summary>
    public IReadOnlyCollection<string> DirtyIds => _values.Keys.Where(IsDirty).ToList();

    public bool IsDirty(string id) => this[id] != (_loaded.TryGetValue(id, out string? v) ? v : string.Empty);
    public bool IsLocked(string id) => _locks.ContainsKey(id);

    /// <summary>Sets a cell; false for a locked cell.</summary>
    public bool TrySet(string id, string value)
    {
        if (IsLocked(id)) return false;
        value ??= string.Empty;
        if (this[id] == value) return true;
        _values[id] = value;
        _errors.Remove(id);
        CellChanged();
        ValueChanged?.Invoke(this, id);
        return true;
    }

    /// <summary>Sets the value read from the model, which edits are compared with.</summary>
    public void Load(string id, string value)
    {
        _values[id] = value ?? string.Empty;
        _loaded[id] = value ?? string.Empty;
        CellChanged();
    }

    public void Lock(string id, string reason)
    {
        _locks[id] = reason ?? string.Empty;
        CellChanged();
    }

    /// <summary>The cell's edit was applied: its value becomes the loaded one.</summary>
    public void Accept(string id)
    {
        _loaded[id] = this[id];
        _errors.Remove(id);
        CellChanged();
    }

    public void MarkError(string id, string message)
    {
        _errors[id] = message ?? string.Empty;
        CellChanged();
    }

    public void ClearErrors()
    {
        if (_errors.Count == 0) return;
        _errors.Clear();
        CellChanged();
    }

    /// <summary>A new row holding this row's values, all of them edits.</summary>
    public GridRow CloneForNew()
    {
        var copy = new GridRow { IsChecked = IsChecked };
        foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
        return copy;
    }

    private void CellChanged()
    {
        Raise("Item[]");
        Raise(nameof(Cells));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The cell states of a row, indexed by column id.</summary>
    public sealed class CellStates
    {
        private readonly GridRow _row;

        internal CellStates(GridRow row)
        {
            _row = row;
            Tips = new CellTips(row);
        }

        public string this[string id] => _row._errors.ContainsKey(id) ? "error" : _row.IsLocked(id) ? "locked" : _row.IsDirty(id) ? "dirty" : string.Empty;

        public CellTips Tips { get; }
    }

    /// <summary>A cell's tooltip: its error, or why it is locked.</summary>
    public sealed class CellTips
    {
        private readonly GridRow _row;
        internal CellTips(GridRow row) => _row = row;

        public string? this[string id] => _row._errors.TryGetValue(id, out string? e) ? e : _row._locks.TryGetValue(id, out string? l) ? l : null;
    }
}
