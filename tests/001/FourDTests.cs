using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using GarriRex.Services;
using Xunit;
using Application = Autodesk.Navisworks.Api.Application;

namespace SELTELOR.Tests.FourD;

[Collection("Navisworks")]
public class FourDTests
{
    private static string Value(ModelItem item, string property) =>
        item.PropertyCategories.FindPropertyByDisplayName("SELTELOR", property)?.Value.ToDisplayString();

    [Fact]
    public void WritesAndClearsTheStepValueOnTheSelectionKeepingTheTabsOtherProperties()
    {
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
        Assert.Equal(2, writer.ClearFromCurrentSelection());
        Assert.DoesNotContain(footing1.PropertyCategories, c => c.DisplayName == "SELTELOR");
        Assert.Equal((null, "P2"), (Value(wall, "EZ-4D"), Value(wall, "Phase")));
        Assert.Equal("01 Foundations", Value(footing2, "EZ-4D"));
    }

    private static DocumentSession Session(params string[] steps) => new DocumentSession
    {
        Sequence = steps.Select(s => new GroupSnapshot { DisplayValue = s, StepColor = "#FF00B400", StepType = "Install" }).ToList(),
        LastRunFolderName = "001 Run"
    };

    [Fact]
    public void KeepsTheSessionBesideTheModelOrInRecoveryAndRefusesNewerFiles()
    {
        string root = Path.Combine(TestEnvironment.Root, "4d-" + Guid.NewGuid().ToString("N"));
        var settings = new SettingsService(Path.Combine(root, "appdata"));
        string model = Path.Combine(root, "Tower.nwd");

        SessionSaveResult saved = settings.SaveDocumentSession(model, Session("01 Foundations", "02 Walls"));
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
        SessionLoadResult restored = settings.LoadDocumentSessionResult(blocked);
        Assert.Equal("01 Foundations", restored.Session.Sequence.Single().DisplayValue);
        Assert.StartsWith("Restored sequence from recovery", restored.Warning);
        // A cloud model always keeps its session in recovery.
        Assert.True(settings.SaveDocumentSession("https://docs.example/project/Tower.nwd", Session("01")).IsRecovery);

        string newer = Path.Combine(root, "newer.garrirex");
        File.WriteAllText(newer, "{ \"Version\": 3, \"Sequence\": [ { \"DisplayValue\": \"01\" } ] }");
        Assert.Throws<InvalidDataException>(() => settings.ReadSessionFile(newer));
        File.WriteAllText(newer, "{ \"Version\": 2 }");
        Assert.Throws<InvalidDataException>(() => settings.ReadSessionFile(newer));
    }
}
