/*
 * Tests the search-set generator against the Navisworks object model: discovering properties of a
 * small Revit-like model, scanning one property's values, composing names and bundles, planning
 * what to do with duplicate names, writing search sets into a folder, and loading presets. It also
 * defines the "Navisworks" collection that this class and the issue-sync tests join, so xUnit runs
 * them one at a time over the single active document.
 */
using Autodesk.Navisworks.Api;
using EZSearchSets.Models;
using EZSearchSets.Services;
using EZSearchSets.Utilities;
using Xunit;
using Application = Autodesk.Navisworks.Api.Application;

namespace SELTELOR.Tests.SearchSets;

/// <summary>The Navisworks stand-in has one active document, so its tests run one at a time.</summary>
[CollectionDefinition("Navisworks")]
public class NavisworksCollection { }

[Collection("Navisworks")]
public class SearchSetTests
{
    /// <summary>Tower.rvt: under Level 1, two ducts, a pipe and three walls (one spelt "walls"), by Element > Category.</summary>
    private static Document Model()
    {
        var root = new ModelItem("Tower.rvt");
        ModelItem level = root.Add(new ModelItem("Level 1"));
        // Wall 3's category is the lowercase "walls", and the scan still reports Walls with 3
        // items, so values that differ only in case are counted together.
        foreach (var (name, category) in new[] { ("Duct 1", "Ducts"), ("Duct 2", "Ducts"), ("Pipe 1", "Pipes"), ("Wall 1", "Walls"), ("Wall 2", "Walls"), ("Wall 3", "walls") })
            level.Add(new ModelItem(name)).With("LcRevitData_Element", "Element", "LcRevitPropertyElementCategory", "Category", VariantData.FromDisplayString(category));
        var doc = new Document("Tower.nwd");
        doc.Models.Append("Tower.rvt", root);
        Application.Activate(doc);
        return doc;
    }

    [Fact]
    public async Task CreatesASearchSetPerScannedValueInANewFolderThenUpdatesOrSkipsThem()
    {
        Document doc = Model();
        var model = new NavisworksModelService();

        // force and useCache: false make discovery read the document that Model() just activated,
        // rather than a result kept from an earlier test.
        DiscoveryResult discovery = await model.DiscoverAsync(10, null, CancellationToken.None, force: true, useCache: false);
        PropertyDefinition category = discovery.AllProperties.Single(p => p.DisplayPath == "Element > Category");
        ValueScanResult scan = await new PropertyScanService(model).ScanAsync(category, false, 10, false, null, CancellationToken.None);
        // The values come back in order with their item counts: 2 ducts, 1 pipe and 3 walls.
        Assert.Equal(new[] { ("Ducts", 2), ("Pipes", 1), ("Walls", 3) }, scan.Values.Select(v => (v.Value, v.ElementCount)));

        // The request as the Create button builds it from the selected rows.
        var naming = new NamingOptions { Prefix = "CAT - " };
        List<string> folder = FolderPath.Parse("Coordination > Categories");
        // A local function builds a fresh request for each handling. Every name here is different,
        // so Group gives three single-value definitions, each with one Equals condition.
        // IgnoreCase is the opposite of the scan's case sensitivity, which is why the Walls set
        // also picks up the "walls" item.
        GenerationRequest Request(DuplicateHandling handling) => new GenerationRequest
        {
            FolderPath = folder, DuplicateHandling = handling, Scan = scan,
            Definitions = BundleBuilder.Group(scan.Values.Select(v => new BundleInput(v.Value, NameFormatter.Compose(v.Value, naming), v.ElementCount)))
                .Select(b => new SearchSetDefinition
                {
                    Name = b.Name, FolderPath = folder, ExpectedCount = b.ExpectedCount,
                    Conditions = { new SearchConditionDefinition { Property = scan.Property, Operator = SearchOperator.Equals, Values = b.Values.ToList(), IgnoreCase = !scan.CaseSensitive } }
                }).ToList()
        };
        var service = new SearchSetService(model);
        // The sets are read from the root's only folder and that folder's only subfolder; Single
        // throws if generating created the folder path more than once.
        List<SelectionSet> Sets() => ((GroupItem)((GroupItem)doc.SelectionSets.RootItem.Children.Single()).Children.Single()).Children.Cast<SelectionSet>().ToList();

        GenerationResult created = await service.GenerateAsync(Request(DuplicateHandling.UpdateConditions), null, CancellationToken.None);

        Assert.Equal((3, 0), (created.Created, created.Warnings));
        Assert.Equal(new[] { ("CAT - Ducts", 2), ("CAT - Pipes", 1), ("CAT - Walls", 3) }, Sets().Select(s => (s.DisplayName, s.GetSelectedItems(doc).Count)));
        List<Guid> ids = Sets().Select(s => s.Guid).ToList();

        // A second run with UpdateConditions on the same names changes the sets in place: nothing
        // is created, all three are updated, and their Guids stay the same.
        GenerationResult updated = await service.GenerateAsync(Request(DuplicateHandling.UpdateConditions), null, CancellationToken.None);
        Assert.Equal((0, 3), (updated.Created, updated.Updated));
        Assert.Equal(ids, Sets().Select(s => s.Guid));

        List<SelectionSet> before = Sets();
        // Skip leaves every existing set as it was, so the list before compares equal to the list
        // after.
        GenerationResult skipped = await service.GenerateAsync(Request(DuplicateHandling.Skip), null, CancellationToken.None);
        Assert.Equal(3, skipped.Skipped);
        Assert.Equal(before, Sets());

        // Not equal to two values leaves out both: the walls alone.
        var others = new SearchSetDefinition { Name = "Not ducts or pipes", FolderPath = folder,
            Conditions = { new SearchConditionDefinition { Property = scan.Property, Operator = SearchOperator.NotEquals, Values = new List<string> { "Ducts", "Pipes" } } } };
        await service.GenerateAsync(new GenerationRequest { FolderPath = folder, DuplicateHandling = DuplicateHandling.Skip, Scan = scan, Definitions = new List<SearchSetDefinition> { others } }, null, CancellationToken.None);
        // Only items that carry the property count: the root and Level 1 lack it and are not among
        // the 3.
        Assert.Equal(3, Sets().Single(s => s.DisplayName == others.Name).GetSelectedItems(doc).Count);
    }

    [Fact]
    public void CountsMismatchOnlyWhenBothCountsAreKnown()
    {
        // A mismatch needs both counts set and different; a missing count on either side gives
        // false.
        Assert.True(new GenerationResultItem { ExpectedCount = 3, FoundCount = 2 }.HasCountMismatch);
        Assert.False(new GenerationResultItem { ExpectedCount = 3 }.HasCountMismatch);
        Assert.False(new GenerationResultItem { FoundCount = 2 }.HasCountMismatch);
    }

    [Fact]
    public void NamesFollowEachNamingOption()
    {
        // With default options the name is the text inside the quotes, and the rest of the value
        // is dropped.
        Assert.Equal("Basic Wall", NameFormatter.Compose("WallType \"Basic Wall\", #2", new NamingOptions()));
        // The value is trimmed, underscores become spaces, runs of spaces collapse to one, words
        // are title-cased with "AHU-1" kept as it is, and the prefix is put in front.
        Assert.Equal("MEP - Supply Air AHU-1", NameFormatter.Compose(" supply_air  AHU-1 ", new NamingOptions { Prefix = "MEP - ", ReplaceUnderscores = true, TitleCase = true }));
        Assert.Equal("ab", NameFormatter.Compose("a/b", new NamingOptions()));
        Assert.Equal("a/b", NameFormatter.Compose("a/b", new NamingOptions { RemoveInvalidCharacters = false }));
        // A blank value cannot make a name, so the fixed BlankValueName is used.
        Assert.Equal(NameFormatter.BlankValueName, NameFormatter.Compose("  ", new NamingOptions()));
    }

    [Fact]
    public void BundlesMergeRowsOfOneNameAndSuggestTheSharedWords()
    {
        // "Supply" and "supply" merge under the first spelling. The repeated SA-1 appears once,
        // and its count of -1 is not added: 2 + 3 gives 5. IsBundle holds only where more than one
        // value is merged.
        List<Bundle> bundles = BundleBuilder.Group(new[]
        {
            new BundleInput("SA-1", "Supply", 2), new BundleInput("SA-2", "supply", 3), new BundleInput("SA-1", "Supply", -1), new BundleInput("RA", "Return", 1)
        });
        Assert.Equal(new[] { ("Supply", "SA-1,SA-2", 5, true), ("Return", "RA", 1, false) },
            bundles.Select(b => (b.Name, string.Join(",", b.Values), b.ExpectedCount, b.IsBundle)));
        // The shared leading words "MEP" are returned without the trailing " -"; for "Ab 1" and
        // "Ab 2" the result is the first name, not the shared "Ab".
        Assert.Equal("MEP", BundleBuilder.SuggestName(new[] { "MEP - Supply", "MEP - Return" }));
        Assert.Equal("Ab 1", BundleBuilder.SuggestName(new[] { "Ab 1", "Ab 2" }));
    }

    [Fact]
    public void PlansDuplicateNamesByTheChosenHandling()
    {
        List<SearchSetDefinition> Definitions(params string[] names) => names.Select(n => new SearchSetDefinition { Name = n }).ToList();
        var existing = new[] { "A", "B" };

        // Name clashes ignore case: "a" meets the existing "A" and becomes "a (2)", so the later
        // "A" gets "A (3)". The blank name is skipped with an empty final name.
        List<PlannedItem> copies = GenerationPlanner.Plan(Definitions("a", "A", " ", "C"), existing, DuplicateHandling.CreateDuplicate);
        Assert.Equal(new[] { ("a (2)", PlannedAction.Create), ("A (3)", PlannedAction.Create), ("", PlannedAction.Skip), ("C", PlannedAction.Create) },
            copies.Select(p => (p.FinalName, p.Action)));
        // "B" replaces the existing set, and "b", a case-insensitive repeat within the same batch,
        // is skipped.
        Assert.Equal(new[] { PlannedAction.Replace, PlannedAction.Skip }, GenerationPlanner.Plan(Definitions("B", "b"), existing, DuplicateHandling.Replace).Select(p => p.Action));
    }

    [Fact]
    public void PresetsStartWithTheBuiltInsAndCatchUpOnlyOnNewerOnes()
    {
        // A unique file name keeps runs apart inside the shared TestEnvironment.Root.
        string path = Path.Combine(TestEnvironment.Root, Guid.NewGuid() + "-presets.json");
        List<SearchSetPreset> fresh = new PresetService(path).Load();
        Assert.Equal(6, fresh.Count);
        // A second service on the same path also loads 6, so loading does not add the defaults
        // twice.
        Assert.Equal(6, new PresetService(path).Load().Count);

        // A user of the first catalog who deleted "Levels" and made their own "mep system names".
        List<SearchSetPreset> mine = PresetService.CreateDefaults().Take(4).Where(p => p.Name != "Levels").ToList();
        mine.Add(new SearchSetPreset { Name = "mep system names" });
        // Only one default is added for a user of catalog 1, and Levels, which the user deleted,
        // is not brought back.
        List<SearchSetPreset> added = PresetService.AddMissingDefaults(mine, 1);
        Assert.Equal(new[] { "MEP System Classification" }, added.Select(p => p.Name));
        Assert.DoesNotContain(mine, p => p.Name == "Levels");

        // An unreadable file falls back to the 6 defaults, and the bad file is kept once under the
        // path with a ".corrupt-" suffix.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(6, new PresetService(path).Load().Count);
        Assert.Single(Directory.GetFiles(TestEnvironment.Root, Path.GetFileName(path) + ".corrupt-*"));
    }
}
