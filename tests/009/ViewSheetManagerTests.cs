/*
 * Drives each tab of the view and sheet manager through the same view models the window uses,
 * against a Revit document built in code, and then reads the document back to check what was
 * written. Open builds the model, starts the task queue, wires the view models with a recording
 * dialog service and a per-session JSON settings file, and awaits their initial load. Tests then
 * select a navigation entry, edit grid cells by column key, and run commands. They assert on row
 * states, collected error messages and the resulting elements. The settings test reopens a second
 * session on the same file to prove inputs survive.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTELOR.ViewSheetManager;
using SELTELOR.ViewSheetManager.Core.Grid;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;
using SELTELOR.ViewSheetManager.Core.ViewModels;
using SELTELOR.ViewSheetManager.Infrastructure;
using Xunit;
using static SELTELOR.Tests.Revit.RevitModel;

namespace SELTELOR.Tests.ViewSheetManager;

/// <summary>
/// Each tab driven the way the window drives it: through the view models that
/// <see cref="ManagerWindowHost.CreateViewModel"/> joins to the Revit gateways, on a stand-in document.
/// </summary>
public class ViewSheetManagerTests
{
    /// <summary>
    /// Stands in for every user prompt: confirmations are always accepted, info messages are
    /// dropped, and errors are kept in order so tests can count them or search their text.
    /// </summary>
    private sealed class Dialogs : IDialogService
    {
        /// <summary>
        /// Tests assert both emptiness and exact counts here, so a command that reports the same
        /// problem twice would fail a Single assertion.
        /// </summary>
        public readonly List<string> Errors = new();
        /// <summary>The file the user picks in the open and save dialogs.</summary>
        public string FilePath;
        public void ShowError(string title, string message) => Errors.Add(message);
        public void ShowInfo(string title, string message) { }
        public bool Confirm(string title, string message) => true;
        public void CopyToClipboard(string text) { }
        public string GetClipboardText() => string.Empty;
        /// <summary>
        /// The open and save pickers return the same path, so a template saved by one command can
        /// be edited on disk and then read back by the import command.
        /// </summary>
        public string PickFile(string title, string filter) => FilePath;
        public string PickSaveFile(string title, string filter, string defaultName) => FilePath;
        public void OpenFile(string path) { }
        public void OpenFolder(string path) { }
    }

    /// <summary>
    /// Carries the settings file path so a later Open can be pointed at the same file to simulate a
    /// new session.
    /// </summary>
    private sealed record Session(Document Doc, MainViewModel Vm, Dialogs Dialogs, string SettingsFile);

    /// <summary>
    /// Two levels, plan and section types, a title block, sheet S-100 with three plans placed right to
    /// left, and pad footings whose Pour is P1, P1 and P2.
    /// </summary>
    private static async Task<Session> Open(string settingsFile = null)
    {
        // Every Open builds a fresh document, so tests never share elements or scan results.
        var doc = new Document("Foundations");
        var l1 = new Level(doc, "Level 1", 0);
        new Level(doc, "Level 2", 12);
        var floorPlan = new ViewFamilyType(doc, "Floor Plan", ViewFamily.FloorPlan);
        new ViewFamilyType(doc, "Structural Plan", ViewFamily.StructuralPlan);
        new ViewFamilyType(doc, "Building Section", ViewFamily.Section);
        FamilySymbol titleBlock = LoadFamily(doc, "E1 30x42", "category=OST_TitleBlocks", "section=3.5,2.5");
        FamilySymbol footing = LoadFamily(doc, "Pad Footing", "category=OST_StructuralFoundation", "section=4,4", "parameter=Pour:Text");
        Change(doc, () =>
        {
            // Footings sit at x 0, 10 and 40 with Pour P1, P1 and P2, giving two distinct values
            // with P1 used twice.
            foreach (var (x, pour) in new[] { (0.0, "P1"), (10.0, "P1"), (40.0, "P2") })
                doc.Create.NewFamilyInstance(new XYZ(x, 0, 0), footing, l1, Autodesk.Revit.DB.Structure.StructuralType.Footing)
                    .LookupParameter("Pour").Set(pour);
            ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
            sheet.SheetNumber = "S-100";
            sheet.Name = "Plans";
            // Plans are placed in the order A, B, C at x 1, 0 and -1, so placing order runs right
            // to left while left-to-right order is C, B, A; the renumber test depends on this.
            foreach (var (name, x) in new[] { ("Plan A", 1.0), ("Plan B", 0.0), ("Plan C", -1.0) })
            {
                ViewPlan plan = ViewPlan.Create(doc, floorPlan.Id, l1.Id);
                plan.Name = name;
                Viewport.Create(doc, sheet.Id, plan.Id, new XYZ(x, 0, 0));
            }
        });
        new UIApplication(doc);
        var queue = new RevitTaskQueue();
        // The queue is initialized before the view models are created because they receive it and
        // run their Revit work through it.
        queue.Initialize();
        var dialogs = new Dialogs();
        // A new GUID-named file per session keeps tests from reading each other's saved settings;
        // passing a path reuses it instead.
        settingsFile ??= Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".json");
        MainViewModel vm = ManagerWindowHost.CreateViewModel(queue, dialogs, new JsonSettingsRepository(settingsFile), new LicenseStatus(LicenseState.Valid, "Licensed"));
        // Awaited so the initial scan of the document has finished before any grid is read or
        // edited.
        await vm.InitializeAsync();
        return new Session(doc, vm, dialogs, settingsFile);
    }

    /// <summary>
    /// Grid cells are addressed by column Id, not key; Single throws if the key is absent or
    /// repeated, which fails the test early.
    /// </summary>
    private static string Column(GridViewModelBase grid, string key) => grid.Columns.Single(c => c.Key == key).Id;
    /// <summary>
    /// SingleOrDefault returns null when no sheet has the number, so callers can assert that a
    /// sheet was not created.
    /// </summary>
    private static ViewSheet Sheet(Document doc, string number) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().SingleOrDefault(s => s.SheetNumber == number);
    /// <summary>
    /// A new collector on every call, so results reflect moves and deletions made after earlier
    /// calls.
    /// </summary>
    private static List<Viewport> Viewports(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();

    [Fact]
    public async Task CreatesSheetsFromGridRows()
    {
        Session s = await Open();
        var creator = (SheetCreatorViewModel)s.Vm.SheetsPage.Creator;
        s.Vm.SelectedNavigation = s.Vm.Navigation[1];

        creator.AddRowCommand.Execute(null);
        GridRow row = creator.VisibleRows.Single();
        row[Column(creator, "sheet.number")] = "S-101";
        row[Column(creator, "sheet.name")] = "Foundation Plan";
        creator.CreateCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        ViewSheet sheet = Sheet(s.Doc, "S-101");
        Assert.Equal("Foundation Plan", sheet.Name);
        // Counts non-type title block instances owned by the new sheet: exactly one means the
        // sheet was created with a title block.
        Assert.Single(new FilteredElementCollector(s.Doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType());
        Assert.Equal(RowState.Done, row.State);
    }

    [Fact]
    public async Task ARowRevitRefusesFailsAloneAndAnotherDocumentIsNeverChanged()
    {
        Session s = await Open();
        var creator = (SheetCreatorViewModel)s.Vm.SheetsPage.Creator;
        s.Vm.SelectedNavigation = s.Vm.Navigation[1];
        foreach (string number in new[] { "S-300", "S-301" })
        {
            creator.AddRowCommand.Execute(null);
            creator.VisibleRows.Last()[Column(creator, "sheet.number")] = number;
            creator.VisibleRows.Last()[Column(creator, "sheet.name")] = "Details";
        }
        // S-300 is taken after the scan, so the row passes validation and Revit refuses it.
        Change(s.Doc, () => ViewSheet.Create(s.Doc, ElementId.InvalidElementId).SheetNumber = "S-300");
        creator.CreateCommand.Execute(null);

        // Rows are reported one by one: the refused S-300 row fails while S-301 in the same run
        // still completes.
        Assert.Equal(new[] { RowState.Failed, RowState.Done }, creator.VisibleRows.Select(r => r.State));
        Assert.Contains("S-300", creator.VisibleRows[0].Status);
        Assert.NotNull(Sheet(s.Doc, "S-301"));

        // Saved under another path, the document is no longer the one scanned: nothing is written.
        s.Doc.SaveAs(Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".rvt"));
        creator.AddRowCommand.Execute(null);
        creator.VisibleRows.Last()[Column(creator, "sheet.number")] = "S-302";
        creator.VisibleRows.Last()[Column(creator, "sheet.name")] = "Details";
        creator.CreateCommand.Execute(null);

        Assert.Contains(s.Dialogs.Errors, e => e.Contains("changed since the project was scanned"));
        Assert.Null(Sheet(s.Doc, "S-302"));
    }

    [Fact]
    public async Task RenamesASheetInTheManageTable()
    {
        Session s = await Open();
        s.Vm.SelectedNavigation = s.Vm.Navigation[1];
        s.Vm.SheetsPage.IsManageMode = true;
        TableManagerViewModel manager = s.Vm.SheetsPage.Manager;

        ViewSheet sheet = Sheet(s.Doc, "S-100");
        GridRow row = manager.VisibleRows.Single(r => r.ElementId == sheet.Id.Value);
        row[Column(manager, "sheet.name")] = "Foundation Plans";
        // One edited cell counts as one pending change; applying clears the count.
        Assert.Equal(1, manager.PendingChanges);
        manager.ApplyChangesCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        Assert.Equal("Foundation Plans", sheet.Name);
        Assert.Equal(0, manager.PendingChanges);
    }

    [Fact]
    public async Task CreatesStructuralPlansOnLevelsAndTheirMissingSheet()
    {
        Session s = await Open();
        s.Vm.SelectedNavigation = s.Vm.Navigation[2];
        var creator = (ViewCreatorViewModel)s.Vm.ViewsPage.Creator;
        // CreateSheet tells the creator to make a linked sheet that does not exist yet, so both
        // rows naming S-200 end up on one new sheet.
        creator.MissingSheet = creator.MissingSheetOptions.Single(o => o.Value == SELTELOR.ViewSheetManager.Core.Models.MissingSheetAction.CreateSheet);

        foreach (string level in new[] { "Level 1", "Level 2" })
        {
            creator.AddRowCommand.Execute(null);
            GridRow row = creator.VisibleRows.Last();
            row[Column(creator, "view.name")] = "Foundations - " + level;
            row[Column(creator, "view.type")] = "Structural Plan";
            row[Column(creator, "view.level")] = level;
            row[Column(creator, "view.linkedsheet")] = "S-200";
        }
        creator.CreateCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        ViewSheet sheet = Sheet(s.Doc, "S-200");
        Assert.NotNull(sheet);
        var placed = Viewports(s.Doc).Where(v => v.SheetId == sheet.Id).Select(v => (ViewPlan)s.Doc.GetElement(v.ViewId)).ToList();
        Assert.Equal(new[] { "Foundations - Level 1", "Foundations - Level 2" }, placed.Select(v => v.Name).OrderBy(n => n));
        // Revit reports structural plans as EngineeringPlan, which confirms the Structural Plan
        // type was used rather than Floor Plan.
        Assert.All(placed, v => Assert.Equal(ViewType.EngineeringPlan, v.ViewType));
        Assert.Equal(new[] { "Level 1", "Level 2" }, placed.Select(v => v.GenLevel.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task WritesTheViewsExcelTemplateAndImportsAFilledWorkbook()
    {
        Session s = await Open();
        s.Vm.SelectedNavigation = s.Vm.Navigation[2];
        var creator = (ViewCreatorViewModel)s.Vm.ViewsPage.Creator;
        s.Dialogs.FilePath = Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".xlsx");

        creator.ExcelTemplateCommand.Execute(null);

        using (ZipArchive zip = ZipFile.OpenRead(s.Dialogs.FilePath))
        using (Stream workbook = zip.GetEntry("xl/workbook.xml")!.Open())
        {
            // Reads sheet names straight from the workbook XML inside the .xlsx zip, without going
            // through the reader under test.
            var names = XDocument.Load(workbook).Descendants().Where(e => e.Name.LocalName == "sheet").Select(e => (string)e.Attribute("name")).ToList();
            Assert.Equal("Views", names[0]);
            Assert.Equal(3, names.Count);
            // Excel limits worksheet names to 31 characters, so each name must be 1 to 31 long.
            Assert.All(names, n => Assert.InRange(n.Length, 1, 31));
        }
        string[] headers;
        using (Stream template = File.OpenRead(s.Dialogs.FilePath))
            headers = XlsxFile.ReadFirstSheet(template)[0];
        // Header text may end in spaces or asterisks; trimming lets the match work on the bare
        // title, and any other column is left blank.
        object[] filled = headers.Select(h => (object)(h.TrimEnd(' ', '*') switch
            { "View Name" => "Pour Plan", "View Type" => "Structural Plan", "Level" => "Level 2", _ => "" })).ToArray();
        // Overwrites the template with a single Views sheet holding the template's header row and
        // one filled row.
        using (Stream stream = File.Create(s.Dialogs.FilePath))
            XlsxPackage.Write(stream, new[] { new XlsxSheetData("Views") { Rows = { headers, filled } } });

        // Opening the import picks up FilePath from the dialog service; the second command commits
        // the parsed rows into the creator grid before creation.
        creator.ImportCsvCommand.Execute(null);
        creator.CsvImport.ImportCommand.Execute(null);
        creator.CreateCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        ViewPlan plan = new FilteredElementCollector(s.Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => v.Name == "Pour Plan");
        Assert.Equal((ViewType.EngineeringPlan, "Level 2"), (plan.ViewType, plan.GenLevel.Name));
    }

    [Fact]
    public async Task RenamesAndRescalesViewsInTheManageTableButNotToATakenName()
    {
        Session s = await Open();
        s.Vm.SelectedNavigation = s.Vm.Navigation[2];
        s.Vm.ViewsPage.IsManageMode = true;
        TableManagerViewModel manager = s.Vm.ViewsPage.Manager;
        View Plan(string name) => new FilteredElementCollector(s.Doc).OfClass(typeof(ViewPlan)).Cast<View>().Single(v => v.Name == name);
        View planA = Plan("Plan A"), planB = Plan("Plan B");
        GridRow a = manager.VisibleRows.Single(r => r.ElementId == planA.Id.Value);
        GridRow b = manager.VisibleRows.Single(r => r.ElementId == planB.Id.Value);

        // Differs from the existing Plan C only by case, so the rename is refused: the row goes to
        // Error, one message is shown and Plan B keeps its name.
        b[Column(manager, "view.name")] = "plan c";
        manager.ApplyChangesCommand.Execute(null);

        Assert.Equal(RowState.Error, b.State);
        Assert.Single(s.Dialogs.Errors);
        Assert.Equal("Plan B", planB.Name);

        b[Column(manager, "view.name")] = "Plan D";
        // 1/4 inch to 1 foot is 12 / 0.25 = 48, the value Revit stores in Scale.
        a[Column(manager, "view.scale")] = "1/4\" = 1'-0\"";
        manager.ApplyChangesCommand.Execute(null);

        // Still one error: the second apply adds no new message.
        Assert.Single(s.Dialogs.Errors);
        Assert.Equal(("Plan D", 48), (planB.Name, planA.Scale));
        Assert.Equal(0, manager.PendingChanges);

        // A takes B's name while B's new name was taken after the scan: B cannot get its name back, so nothing is kept.
        Change(s.Doc, () => ViewPlan.Create(s.Doc, planA.GetTypeId(), planA.GenLevel.Id).Name = "Plan E");
        a[Column(manager, "view.name")] = "Plan D";
        b[Column(manager, "view.name")] = "Plan E";
        manager.ApplyChangesCommand.Execute(null);
        // B's rename to Plan E fails, and A cannot take Plan D while B still holds it, so both
        // names stay as they were.
        Assert.Equal(("Plan A", "Plan D"), (planA.Name, planB.Name));
    }

    [Fact]
    public async Task AFeetAndFractionalInchesProjectGetsArchitecturalScales()
    {
        Session s = await Open();
        ParameterCreationViewModel wizard = s.Vm.ParameterCreation;
        s.Vm.SelectedNavigation = s.Vm.Navigation[2];
        var creator = (ViewCreatorViewModel)s.Vm.ViewsPage.Creator;

        // The scale column's choices come from the imperial catalog in catalog order, because the
        // project uses feet and fractional inches.
        Assert.Equal(ScaleCatalog.Imperial.Select(o => o.Label), creator.Columns.Single(c => c.Key == "view.scale").Choices);
        Assert.Equal(ScaleCatalog.Imperial, wizard.Scales);
        // The requested 1:50 and 1:20 are not in the list: the nearest scales are taken.
        Assert.Equal((48, 16), (wizard.PlanScale.Scale, wizard.SectionScale.Scale));
    }

    [Fact]
    public async Task MovesAViewportToAnotherSheetThenRenumbersLeftToRight()
    {
        Session s = await Open();
        // A second sheet is added after the scan so there is somewhere to move the viewport.
        Change(s.Doc, () => { ViewSheet other = ViewSheet.Create(s.Doc, ElementId.InvalidElementId); other.SheetNumber = "S-101"; });
        s.Vm.SelectedNavigation = s.Vm.Navigation[3];
        ViewPlacementViewModel placement = s.Vm.Placement;

        Viewport planB = Viewports(s.Doc).Single(v => s.Doc.GetElement(v.ViewId).Name == "Plan B");
        GridRow row = placement.VisibleRows.Single(r => r.ElementId == planB.Id.Value);
        row[Column(placement, "viewport.sheet")] = "S-101";
        placement.ApplyCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        Viewport moved = Viewports(s.Doc).Single(v => s.Doc.GetElement(v.ViewId).Name == "Plan B");
        // The viewport is looked up again by view name because the move may produce a new viewport
        // element.
        Assert.Equal(Sheet(s.Doc, "S-101").Id, moved.SheetId);

        // Plans A and C stay on S-100, numbered 1 and 3 in placing order; C is on the left.
        s.Vm.SelectedNavigation = s.Vm.Navigation[4];
        RenumberViewModel renumber = s.Vm.Renumber;
        renumber.SelectedSheet = renumber.Sheets.Single(x => x.Number == "S-100");
        renumber.Prefix = "D";
        renumber.ApplyCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        string Number(string view) => Viewports(s.Doc).Single(v => s.Doc.GetElement(v.ViewId).Name == view).get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).AsString();
        // Left to right, C at x -1 comes before A at x 1, so C gets D1 and A gets D2, even though
        // A was placed first.
        Assert.Equal(("D1", "D2"), (Number("Plan C"), Number("Plan A")));
    }

    [Fact]
    public async Task PlansAndCreatesDocumentationForOneParameterValue()
    {
        Session s = await Open();
        ParameterCreationViewModel wizard = s.Vm.ParameterCreation;

        wizard.Categories.Single(c => c.Item.Name == "Structural Foundations").IsSelected = true;
        wizard.LoadParametersCommand.Execute(null);
        wizard.SelectedParameter = wizard.Parameters.Single(p => p.Name == "Pour");
        wizard.AnalyzeCommand.Execute(null);
        // Analysis lists each distinct Pour value once, so the two P1 footings give one entry.
        Assert.Equal(new[] { "P1", "P2" }, wizard.Values.Select(v => v.Item.Value).OrderBy(v => v));
        // Deselecting P2 limits the plan to P1; the final assertion checks that no view mentions
        // P2.
        wizard.Values.Single(v => v.Item.Value == "P2").IsSelected = false;
        wizard.PlanCommand.Execute(null);
        Assert.Equal(WizardStep.Preview, wizard.Step);
        wizard.ExecuteCommand.Execute(null);

        Assert.Empty(s.Dialogs.Errors);
        Assert.Equal(WizardStep.Report, wizard.Step);
        Assert.False(wizard.Report.RolledBack);
        Assert.Equal(1, wizard.Report.SheetsCreated);
        ViewSheet sheet = Sheet(s.Doc, "S-201");
        var views = Viewports(s.Doc).Where(v => v.SheetId == sheet.Id).Select(v => s.Doc.GetElement(v.ViewId).Name).ToList();
        // The report's view count must equal the viewports found on the new sheet, so every view
        // created was placed there.
        Assert.Equal(wizard.Report.ViewsCreated, views.Count);
        Assert.All(views, name => Assert.Contains("P1", name));
        Assert.DoesNotContain(new FilteredElementCollector(s.Doc).OfClass(typeof(View)).Cast<View>(), v => v.Name.Contains("P2"));
    }

    [Fact]
    public async Task KeepsTheSettingsAndEveryTabsInputsBetweenSessions()
    {
        Session s = await Open();
        s.Vm.Settings.MarginLeft = "50";
        // Settings are written by their own save command, while tab inputs such as the renumber
        // prefix are written by AutoSaveInputs.
        s.Vm.Settings.SaveCommand.Execute(null);
        s.Vm.Renumber.Prefix = "D";
        s.Vm.AutoSaveInputs();

        UserSettings saved = new JsonSettingsRepository(s.SettingsFile).Load();
        // The margin is typed as 50 and stored as 50 / 12, about 4.1667, so the text is read as
        // inches and kept in feet.
        Assert.Equal(50 / 12.0, saved.Layout.MarginLeft, 6);
        Assert.Equal("D", saved.RenumberPrefix);
        Session next = await Open(s.SettingsFile);
        Assert.Equal("D", next.Vm.Renumber.Prefix);
        // The reloaded margin shows as "50" again, so the conversion is reversed when settings are
        // shown.
        Assert.Equal("50", next.Vm.Settings.MarginLeft);
    }
}
