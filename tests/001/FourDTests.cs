/*
 * Tests the property writer, the step reader, sorting, merging, viewpoint generation and the
 * session file against a Navisworks model built in memory. Each test builds and activates its own
 * document, selects items through CurrentSelection and then calls the services. The tests read the
 * results back through item property categories, a Search, the saved viewpoint folders or files in
 * a GUID-named folder. All tests share the "Navisworks" xUnit collection, so xUnit runs them one
 * after another rather than in parallel.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using GarriRex.Models;
using GarriRex.Services;
using Xunit;
using Application = Autodesk.Navisworks.Api.Application;
using AColor = Autodesk.Navisworks.Api.Color;

namespace SELTELOR.Tests.FourD;

[Collection("Navisworks")]
public class FourDTests
{
    /// <summary>
    /// The ?. stops the whole chain, so the helper gives null when the item has no SELTELOR
    /// category or no such property in it.
    /// </summary>
    private static string Value(ModelItem item, string property) =>
        item.PropertyCategories.FindPropertyByDisplayName("SELTELOR", property)?.Value.ToDisplayString();

    [Fact]
    public void WritesAndClearsTheStepValueOnTheSelectionKeepingTheTabsOtherProperties()
    {
        // The footings and the wall are composite children of a collection root. Selecting only
        // the wall's plain child "Solid" writes nothing, while selecting the composite wall writes
        // it.
        var root = new ModelItem("Site.nwc") { IsCollection = true };
        ModelItem footing1 = root.Add(new ModelItem("Footing 1") { IsComposite = true });
        ModelItem footing2 = root.Add(new ModelItem("Footing 2") { IsComposite = true });
        ModelItem wall = root.Add(new ModelItem("Wall 1") { IsComposite = true });
        wall.Add(new ModelItem("Solid"));
        var doc = new Document("Site.nwd");
        doc.Models.Append("Site.nwc", root);
        Application.Activate(doc);
        // The wall already has a SELTELOR tab with a Phase.
        InwOpState3 state = ComApiBridge.State;
        var phase = (InwOaPropertyVec)state.ObjectFactory(nwEObjectType.eObjectType_nwOaPropertyVec);
        phase.Properties().Add(new InwOaProperty { name = "Phase", UserName = "Phase", value = "P2" });
        ((InwGUIPropertyNode2)state.GetGUIPropertyNode(ComApiBridge.ToInwOaPath(wall), true)).SetUserDefined(0, "SELTELOR", "SELTELOR", phase);
        var writer = new PropertyWritingService();

        doc.CurrentSelection.CopyFrom(new[] { footing1, footing2 });
        // AssignToCurrentSelection returns the items it wrote, here both footings.
        Assert.Equal(2, writer.AssignToCurrentSelection("01 Foundations").Count);
        // Selecting a part of the wall writes nothing; selecting the wall writes the wall.
        doc.CurrentSelection.CopyFrom(wall.Children);
        Assert.Empty(writer.AssignToCurrentSelection("02 Walls"));
        doc.CurrentSelection.CopyFrom(new[] { wall });
        Assert.Equal(new[] { wall }, writer.AssignToCurrentSelection("02 Walls"));

        Assert.Equal(("01 Foundations", "01 Foundations", "02 Walls", "P2"), (Value(footing1, "EZ-4D"), Value(footing2, "EZ-4D"), Value(wall, "EZ-4D"), Value(wall, "Phase")));
        Assert.Single(wall.PropertyCategories, c => c.DisplayName == "SELTELOR");
        // What the step reader searches for finds every written item.
        var search = new Search { Locations = SearchLocations.DescendantsAndSelf };
        search.Selection.SelectAll();
        search.SearchConditions.Add(SearchCondition.HasPropertyByDisplayName(PropertyWritingService.TargetCategory, PropertyWritingService.TargetProperty));
        Assert.Equal(new[] { footing1, footing2, wall }, search.FindAll(doc, false));

        // Clearing removes a tab that held only the step value, and only the value from a fuller tab.
        doc.CurrentSelection.CopyFrom(new[] { footing1, wall });
        // Returns the number of items cleared, 2 here. footing2 was not selected, so it keeps its
        // value.
        Assert.Equal(2, writer.ClearFromCurrentSelection());
        Assert.DoesNotContain(footing1.PropertyCategories, c => c.DisplayName == "SELTELOR");
        Assert.Equal((null, "P2"), (Value(wall, "EZ-4D"), Value(wall, "Phase")));
        Assert.Equal("01 Foundations", Value(footing2, "EZ-4D"));
    }

    [Fact]
    public async Task ReadsOrdersAndMergesTheStepsThenSavesOneViewpointPerStepAndRegeneratesOne()
    {
        var root = new ModelItem("Site.nwc") { IsCollection = true };
        ModelItem Item(string name) => root.Add(new ModelItem(name) { IsComposite = true });
        ModelItem footing = Item("Footing 1"), core = Item("Core wall"), wall = Item("Wall 1"), roof = Item("Roof");
        var doc = new Document("Site.nwd");
        doc.Models.Append("Site.nwc", root);
        Application.Activate(doc);
        var writer = new PropertyWritingService();
        // Steps are written out of order, so the expected viewpoint order can only come from the
        // sort.
        foreach (var (item, step) in new[] { (roof, "03 Roof"), (wall, "02 Walls"), (footing, "01 Foundations"), (core, "02 Core") })
        {
            doc.CurrentSelection.CopyFrom(new[] { item });
            writer.AssignToCurrentSelection(step);
        }

        // As the window loads the steps, sorts them, merges the two wall steps and applies the colour scheme.
        var extractor = new PropertyExtractionService();
        var sorter = new GroupingSortingService();
        sorter.LoadGroups(await extractor.GetGarriRexGroupsAsync(null, null));
        sorter.Sort(SortStrategy.Alpha, SortDirection.Ascending);
        sorter.Merge(new[] { 1, 2 });
        List<string> scheme = new ColorScheme().Colors;
        for (int i = 0; i < sorter.Groups.Count; i++)
            sorter.Groups[i].StepColor = SettingsService.ParseColor(scheme[i], sorter.Groups[i].StepColor);
        var options = new GenerationOptions { PastColor = SettingsService.ParseColor("#FF808080", default) };
        var generator = new ViewpointGenerationService();

        await generator.GenerateAsync(sorter.Groups.ToList(), options, CancellationToken.None);

        // The viewpoints sit in a root folder "EZ-4D" that holds exactly one run folder, named
        // "001 Run". The generator also reports that name as LastRunFolderName.
        FolderItem run = (FolderItem)((FolderItem)doc.SavedViewpoints.RootItem.Children.Single(c => c.DisplayName == "EZ-4D")).Children.Single();
        Assert.Equal(("001 Run", "001 Run"), (run.DisplayName, generator.LastRunFolderName));
        List<SavedViewpoint> views = run.Children.Cast<SavedViewpoint>().ToList();
        Assert.Equal(new[] { "001 - EZ-4D - 01 Foundations", "002 - EZ-4D - 02 Core", "003 - EZ-4D - 03 Roof" }, views.Select(v => v.DisplayName));
        // Reads an "#AARRGGBB" string by taking characters 3–4, 5–6 and 7–8 as hex red, green and
        // blue and dropping alpha. For example, "#FF808080" gives 128, 128, 128.
        AColor Scheme(int i) => AColor.FromByteRGB(Convert.ToByte(scheme[i].Substring(3, 2), 16), Convert.ToByte(scheme[i].Substring(5, 2), 16), Convert.ToByte(scheme[i].Substring(7, 2), 16));
        // Step 1: the footing in its colour, the rest still to come and hidden.
        Assert.Equal(Scheme(0), views[0].ColorOf(footing));
        Assert.True(views[0].Hides(core) && views[0].Hides(wall) && views[0].Hides(roof));
        // Step 2: both walls in the step's colour, the footing built (grey), the roof hidden.
        Assert.Equal((Scheme(1), Scheme(1), AColor.FromByteRGB(128, 128, 128)), (views[1].ColorOf(core), views[1].ColorOf(wall), views[1].ColorOf(footing)));
        Assert.True(views[1].Hides(roof) && !views[1].Hides(wall));

        // A new colour for step 2 replaces only its viewpoint.
        sorter.Groups[1].StepColor = System.Windows.Media.Color.FromRgb(0, 0, 255);
        generator.RegenerateStep(1, sorter.Groups.ToList(), options);

        List<SavedViewpoint> after = run.Children.Cast<SavedViewpoint>().ToList();
        Assert.Equal((views[0], views[2]), (after[0], after[2]));
        // The regenerated step is a new viewpoint object with the same name and the new blue
        // colour, while its neighbours at 0 and 2 are left in place.
        Assert.NotSame(views[1], after[1]);
        Assert.Equal((views[1].DisplayName, AColor.FromByteRGB(0, 0, 255)), (after[1].DisplayName, after[1].ColorOf(wall)));
    }

    /// <summary>
    /// Builds a session with one snapshot per step name, all with the same colour and type, and the
    /// run folder "001 Run".
    /// </summary>
    private static DocumentSession Session(params string[] steps) => new DocumentSession
    {
        Sequence = steps.Select(s => new GroupSnapshot { DisplayValue = s, StepColor = "#FF00B400", StepType = "Install" }).ToList(),
        LastRunFolderName = "001 Run"
    };

    [Fact]
    public void KeepsTheSessionBesideTheModelOrInRecoveryAndRefusesNewerFiles()
    {
        // A GUID-named folder keeps each run's files apart from earlier runs.
        string root = Path.Combine(TestEnvironment.Root, "4d-" + Guid.NewGuid().ToString("N"));
        var settings = new SettingsService(Path.Combine(root, "appdata"));
        string model = Path.Combine(root, "Tower.nwd");

        SessionSaveResult saved = settings.SaveDocumentSession(model, Session("01 Foundations", "02 Walls"));
        // A local model keeps its session beside it as "<model name>.garrirex", not in recovery,
        // with no warning on load.
        Assert.Equal((true, false, Path.Combine(root, "Tower.garrirex")), (saved.Success, saved.IsRecovery, saved.Path));
        SessionLoadResult loaded = settings.LoadDocumentSessionResult(model);
        Assert.Equal(new[] { "01 Foundations", "02 Walls" }, loaded.Session.Sequence.Select(s => s.DisplayValue));
        Assert.Null(loaded.Warning);

        // A model whose folder can't take the file (here a file stands where the folder would be).
        File.WriteAllText(Path.Combine(root, "blocker"), "");
        string blocked = Path.Combine(root, "blocker", "Tower.nwd");
        SessionSaveResult recovered = settings.SaveDocumentSession(blocked, Session("01 Foundations"));
        Assert.True(recovered.Success && recovered.IsRecovery && recovered.Error != null);
        Assert.StartsWith(settings.RecoveryDirectory, recovered.Path);
        // Loading the blocked model finds the recovery copy and says so in the warning.
        SessionLoadResult restored = settings.LoadDocumentSessionResult(blocked);
        Assert.Equal("01 Foundations", restored.Session.Sequence.Single().DisplayValue);
        Assert.StartsWith("Restored sequence from recovery", restored.Warning);
        // A cloud model always keeps its session in recovery.
        Assert.True(settings.SaveDocumentSession("https://docs.example/project/Tower.nwd", Session("01")).IsRecovery);

        string newer = Path.Combine(root, "newer.garrirex");
        // A file with Version 3 is refused with InvalidDataException. So is a Version 2 file with
        // no Sequence.
        File.WriteAllText(newer, "{ \"Version\": 3, \"Sequence\": [ { \"DisplayValue\": \"01\" } ] }");
        Assert.Throws<InvalidDataException>(() => settings.ReadSessionFile(newer));
        File.WriteAllText(newer, "{ \"Version\": 2 }");
        Assert.Throws<InvalidDataException>(() => settings.ReadSessionFile(newer));
    }
}
