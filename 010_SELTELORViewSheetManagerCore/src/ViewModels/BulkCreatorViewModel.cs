using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;

namespace SELTELOR.ViewSheetManager.Core.ViewModels
{
    /// <summary>
    /// Shared grid workflow for "add from a table" screens - grid, Excel template
    /// in/out, CSV and Excel import - with a screen supplying its columns
    /// and the items it creates.
    /// </summary>
    public abstract class BulkCreatorViewModel : GridViewModelBase
    {
        private CsvImportViewModel _csvImport;
        private bool _initialized;
        /// <summary>Which document the columns were built from, so switching documents rebuilds them.</summary>
        private string _documentKey;

        /// <summary>"dependent views" / "subcomponents" - shown in messages and button text.</summary>
        protected abstract string ItemName { get; }
        /// <summary>Builds the grid columns from the host document's snapshot.</summary>
        protected abstract Task InitializeColumnsAsync(ProjectSnapshot snapshot);
        /// <summary>Creates one item per row. Row ids let the results be
        /// matched back to the grid's rows.</summary>
        protected abstract Task<BatchResult> CreateItemsAsync(IReadOnlyList<GridRow> rows);

        /// <summary>Worksheet name used by the Excel template and names the save dialog.</summary>
        protected abstract string TemplateSheetName { get; }

        protected BulkCreatorViewModel(
            string title,
            BusyState busy,
            IDialogService dialogs,
            ProjectContext context,
            ISettingsRepository settingsRepository,
            UserSettings settings,
            string gridKey)
            : base(title, busy, dialogs, context, settingsRepository, settings, gridKey)
        {
            ImportCsvCommand = new RelayCommand(ImportFile, null);
            ExcelTemplateCommand = new RelayCommand(SaveExcelTemplate, () => Columns.Count > 0);
            CreateCommand = new AsyncRelayCommand(CreateAsync, () => ReadyRows.Any());
            ClearDoneCommand = new RelayCommand(ClearDone,
                () => Rows.Any(r => r.State == RowState.Done));

            Context.SnapshotChanged += OnSnapshotChanged;
        }

        // ----- capabilities -----
        public override bool CanAddRows => true;
        public override bool ShowCheckColumn => true;

        public RelayCommand ImportCsvCommand { get; }
        public RelayCommand ExcelTemplateCommand { get; }
        public AsyncRelayCommand CreateCommand { get; }
        public RelayCommand ClearDoneCommand { get; }

        // ===== CSV import =====
        public CsvImportViewModel CsvImport
        {
            get => _csvImport;
            private set { SetProperty(ref _csvImport, value); OnPropertyChanged(nameof(IsImporting)); }
        }
        public bool IsImporting => _csvImport != null;
        public string CreateText => $"Create {ReadyRows.Count()} {ItemName}";

        /// <summary>Checked rows that are not in an error state - what Create will create.</summary>
        protected IEnumerable<GridRow> ReadyRows =>
            Rows.Where(r => r.IsChecked && r.State != RowState.Error && r.State != RowState.Done);
        /// <summary>Everything not yet created, for screens with their own apply pass.</summary>
        protected IEnumerable<GridRow> PendingRows => Rows.Where(r => r.State != RowState.Done);

        // ===== activation =====
        public override async Task OnActivatedAsync()
        {
            // Columns are built once per screen; later document changes go through
            // OnSnapshotChanged.
            if (_initialized) return;
            var ok = await RunAsync("Preparing " + ItemName + " grid...", async () =>
            {
                var snapshot = await Context.EnsureAsync();
                await InitializeColumnsAsync(snapshot);
                _documentKey = snapshot.DocumentKey;
            });
            // Only a successful run marks the screen initialized, so a failed preparation is
            // retried the next time the screen is activated.
            if (ok) _initialized = true;
            // Validate runs even after a failure, so the message and command states reflect the
            // grid as it stands.
            Validate();
        }

        /// <summary>
        /// async void because it is an event handler; the try/catch below keeps an exception from a
        /// document switch from escaping onto the event source.
        /// </summary>
        private async void OnSnapshotChanged(object sender, System.EventArgs e)
        {
            // Snapshot events that arrive before the first successful activation are ignored;
            // OnActivatedAsync builds the columns itself.
            if (!_initialized || Context.Snapshot == null) return;
            // Same document: keep the existing columns and only revalidate against the refreshed
            // data.
            if (Context.Snapshot.DocumentKey == _documentKey)
            {
                OnProjectRefreshed(Context.Snapshot);
                Validate();
                return;
            }
            // Switched to a different document: rebuild the columns from it.
            try
            {
                await RunAsync("Preparing " + ItemName + " grid...", async () =>
                {
                    await InitializeColumnsAsync(Context.Snapshot);
                    // The key is updated only after the columns are rebuilt, so if rebuilding
                    // throws, the next event from the new document tries again.
                    _documentKey = Context.Snapshot.DocumentKey;
                });
                Validate();
            }
            catch (System.Exception ex)
            {
                Log.Error(Title + ": switching documents failed.", ex);
            }
        }

        /// <summary>Called when the project refreshes while the screen is open.</summary>
        protected virtual void OnProjectRefreshed(ProjectSnapshot snapshot)
        {
        }

        // ===== Excel template hooks =====
        /// <summary>Hint notes for the template. Null omits the notes.</summary>
        protected virtual System.Collections.Generic.IReadOnlyList<(string sheet, System.Collections.Generic.IReadOnlyList<string> lines)> TemplateNotes(ProjectSnapshot snapshot) => null;
        /// <summary>Whether a column's header gets the * required marker and its
        /// dropdown is a strict list.</summary>
        protected virtual bool IsStrictInTemplate(GridColumn column) => true;

        // ===== hooks used by the base class =====
        protected override void OnRowEdited(GridRow row, string columnId)
        {
            // An edit clears a row's failed state.
            if (row.State == RowState.Failed) row.State = RowState.Normal;
            base.OnRowEdited(row, columnId);
        }

        /// <summary>
        /// Row edits, validation and status changes all pass through here, which keeps the Create
        /// button text and both command states in step with the rows.
        /// </summary>
        protected override void UpdateMessage()
        {
            base.UpdateMessage();
            OnPropertyChanged(nameof(CreateText));
            CreateCommand?.RaiseCanExecuteChanged();
            ClearDoneCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A row's optional parameter values, keyed by parameter key - what every
        /// screen passes along for its optional copy/assign parameters.
        /// Case-sensitive: parameter names such as "FAB-Title"
        /// and "fab-title" are distinct parameters.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, string> ParameterValues(GridRow row) =>
            Columns.Where(c => c.IsOptional && !string.IsNullOrWhiteSpace(row[c.Id]))
                .ToDictionary(c => c.Key, c => row[c.Id].Trim(), System.StringComparer.Ordinal);

        // ===== creation =====
        private async Task CreateAsync()
        {
            // Snapshot the ready rows once, so the confirmation count, the busy text and the rows
            // handed to CreateItemsAsync all describe the same set even if checks change while the
            // batch runs.
            var ready = ReadyRows.ToList();
            // Checked rows in the Error state are left out of ReadyRows; they are counted only so
            // the confirmation can say how many will be skipped.
            var blocked = Rows.Count(r => r.IsChecked && r.State == RowState.Error);
            if (!Dialogs.Confirm("Create " + ItemName,
                    blocked > 0
                        ? $"{blocked} checked row(s) have errors and will be skipped. Create the other {ready.Count}?"
                        : $"Create {ready.Count} {ItemName} from the checked rows? Review names, types and destinations in the table before applying. "
                          + "The batch uses one Undo step."))
                return;

            BatchResult result = null;
            var ok = await RunAsync($"Creating {ready.Count} {ItemName}...",
                async () => { result = await CreateItemsAsync(ready); });
            // A failed or cancelled run leaves every row as it was; outcomes are applied only when
            // the batch returned a result.
            if (!ok || result == null) return;

            // Apply per-row outcomes back onto the grid's own rows.
            var byId = Rows.ToDictionary(r => r.RowId);
            foreach (var r in result.Rows)
            {
                if (!byId.TryGetValue(r.RowId, out var row)) continue;
                // The element id is copied for failed rows as well, so whatever id the result
                // carries stays on the row.
                row.ElementId = r.ElementId;
                if (r.Success)
                {
                    row.State = RowState.Done;
                    // Unchecking finished rows, together with their Done state, keeps them out of
                    // ReadyRows, so a second Create does not repeat them.
                    row.IsChecked = false;
                    row.Status = r.Warnings.Count == 0 ? "Created." : $"Created. {string.Join(" ", r.Warnings)}";
                }
                else
                {
                    // Failed is distinct from Error: it does not block ReadyRows, so a failed row
                    // stays checked and is retried on the next Create; editing it returns it to
                    // Normal.
                    row.State = RowState.Failed;
                    row.Status = r.Message;
                }
            }

            Message = $"Created {result.Succeeded} {ItemName}"
                + (result.Failed > 0 ? $"; {result.Failed} failed (see the status column)" : "")
                + (result.Warnings.Count > 0 ? $". {string.Join(" ", result.Warnings)}" : ".");
            Log.Info(Title + ": " + Message);

            // Refresh so the project data includes the newly created items.
            await RunAsync("Refreshing project data...", () => Context.RefreshAsync());
            // Validate runs after the refresh so rows are checked against project data that
            // includes the items just created.
            Validate();
        }

        private void ClearDone()
        {
            // ToList copies the matches first, because removing from Rows while enumerating it
            // would break the enumeration.
            foreach (var row in Rows.Where(r => r.State == RowState.Done).ToList())
            {
                Rows.Remove(row);
                // Rows are removed from VisibleRows as well so the filtered view does not keep
                // showing cleared rows.
                VisibleRows.Remove(row);
            }
            Validate();
        }

        // ===== Excel template =====
        private void SaveExcelTemplate()
        {
            var snapshot = Context.Snapshot;
            var baseName = string.IsNullOrWhiteSpace(snapshot?.ProjectTitle)
                ? "" : System.IO.Path.GetFileNameWithoutExtension(snapshot.ProjectTitle) + " ";
            var path = Dialogs.PickSaveFile("Save " + ItemName + " Excel template",
                "Excel workbook (*.xlsx)|*.xlsx", baseName + TemplateSheetName + " template.xlsx");
            if (path == null) return;

            // Read-only columns are left out of the template, since import never offers them as
            // targets.
            var columns = Columns.Where(c => !c.IsReadOnly).Select(c => new XlsxTemplateColumn(
                c.Header,
                c.Kind == GridColumnKind.Choice ? c.Choices : null,
                IsStrictInTemplate(c),
                System.Math.Max(12d, c.Width / 7d))).ToList();
            try
            {
                using (var stream = System.IO.File.Create(path))
                {
                    XlsxFile.WriteTemplate(stream, TemplateSheetName, columns,
                        snapshot == null ? null : TemplateNotes(snapshot));
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                Dialogs.ShowError("Excel template", "The template could not be saved: " + ex.Message);
                return;
            }
            Message = "Saved " + System.IO.Path.GetFileName(path)
                      + ". Fill it in Excel, save, then use Import.";
            Log.Info(Title + ": Excel template saved to " + path + ".");
            // Open the saved template right away so you can start filling it in.
            Dialogs.OpenFile(path);
        }

        // ===== import =====
        private void ImportFile()
        {
            var path = Dialogs.PickFile("Import " + ItemName,
                "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Excel workbook (*.xlsx)|*.xlsx|CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*");
            if (path == null) return;
            List<string[]> rows;
            try
            {
                // The extension alone picks the reader; .txt and every other file is parsed as CSV
                // text.
                if (string.Equals(System.IO.Path.GetExtension(path), ".xlsx", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Share locks: the template may be open in Excel.
                    using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                               System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                        rows = XlsxFile.ReadFirstSheet(stream);
                }
                else
                {
                    rows = TabularText.ParseCsv(System.IO.File.ReadAllText(path));
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException
                                              || ex is System.UnauthorizedAccessException
                                              || ex is System.IO.InvalidDataException
                                              || ex is System.Xml.XmlException)
            {
                Dialogs.ShowError("Import", "The file could not be read: " + ex.Message);
                return;
            }
            // A file with no rows at all is rejected here, before the mapping dialog opens.
            if (rows.Count == 0)
            {
                Dialogs.ShowError("Import", "The file is empty.");
                return;
            }

            // Offer every non-read-only column as an import target, including
            // columns only offered under "Add column" and not yet shown.
            var all = Columns.Where(c => !c.IsReadOnly)
                .Concat(ColumnChoices.Select(c => c.Item).Where(c => !Columns.Contains(c) && !c.IsReadOnly))
                .ToList();
            CsvImport = new CsvImportViewModel(System.IO.Path.GetFileName(path), rows, all, OnCsvClosed);
        }

        private void OnCsvClosed(CsvImportViewModel import, bool accepted)
        {
            // The import view is cleared first, so the dialog closes whether the import was
            // accepted or cancelled.
            CsvImport = null;
            if (!accepted) return;

            // Add any target columns that are only offered in "Add column", before
            // building rows.
            foreach (var target in import.Mappings.Select(m => m.Target?.Column)
                                              .Where(c => c != null && !Columns.Contains(c)))
            {
                var choice = ColumnChoices.FirstOrDefault(c => ReferenceEquals(c.Item, target));
                // Columns are selected before BuildRows, so they exist when the imported values
                // are written into the new rows.
                if (choice != null) choice.IsSelected = true;
            }
            // Building and adding rows inside Batch groups them into one update rather than one
            // per row.
            var newRows = Batch(() =>
            {
                var created = import.BuildRows(CreateNewRow);
                AddRows(created);
                return created;
            });
            Message = $"Imported {newRows.Count} row(s) from {import.FileName}.";
        }
    }
}
