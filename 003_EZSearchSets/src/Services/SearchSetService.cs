/*
 * Turns search definitions into Navisworks selection sets backed by Search objects, written into a
 * folder path under the selection-set root. GenerateAsync orders the definitions, plans them
 * against the set names already in the folder, and builds every Search (optionally counting its
 * matches) before writing anything. It then creates any missing folders and applies each item
 * inside one transaction when one can be opened. BuildSearch expands a definition's conditions
 * into OR-joined groups of ANDed conditions, and BuildAlternatives turns one condition into
 * per-value search conditions. Folders and sets are matched by display name, ignoring case, and
 * are looked up again at write time rather than cached.
 */
using System.Linq;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.Services
{
    /// <summary>
    /// Turns definitions + scan results into Navisworks Search Sets.
    /// </summary>
    public sealed class SearchSetService
    {
        /// <summary>Upper limit on the condition groups one definition may expand to.</summary>
        private const int MaxConditionGroups = 500;

        /// <summary>
        /// Supplies the active document through RequireDocument and the combined property names
        /// used by HasProperty.
        /// </summary>
        private readonly NavisworksModelService _model;

        public SearchSetService(NavisworksModelService model)
        {
            _model = model;
        }

        /// <summary>
        /// Lists only the selection sets directly inside the folder; subfolders are left out. A
        /// path that does not resolve gives an empty list, and a null path means the root.
        /// </summary>
        public System.Collections.Generic.List<string> GetExistingSetNames(System.Collections.Generic.IList<string> folderPath)
        {
            Document doc = _model.RequireDocument();
            GroupItem folder = ResolveFolder(doc, folderPath);
            if (folder == null)
                return new System.Collections.Generic.List<string>();

            return folder.Children.OfType<SelectionSet>()
                         .Select(s => s.DisplayName)
                         .ToList();
        }

        /// <summary>
        /// A null or empty path resolves to the root, so this returns true for it.
        /// </summary>
        public bool FolderExists(System.Collections.Generic.IList<string> folderPath) => ResolveFolder(_model.RequireDocument(), folderPath) != null;

        /// <summary>
        /// Must run where a WPF dispatcher exists, because it awaits Dispatcher.Yield. Each planned
        /// item adds exactly one row to result.Items, in plan order. Cancellation is checked only
        /// before the write phase, so a cancelled run throws OperationCanceledException with the
        /// document untouched.
        /// </summary>
        public async System.Threading.Tasks.Task<GenerationResult> GenerateAsync(
            GenerationRequest request,
            System.IProgress<ScanProgress> progress,
            System.Threading.CancellationToken ct)
        {
            Document doc = _model.RequireDocument();
            var result = new GenerationResult
            {
                FolderDisplay = FolderPath.Describe(FolderPath.Format(request.FolderPath)),
            };

            // Works on a copy, so sorting never reorders the caller's definitions.
            System.Collections.Generic.List<SearchSetDefinition> accepted = request.Definitions.ToList();
            if (request.SortAlphabetically)
                accepted = accepted.OrderBy(d => d.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();

            // When the folder is missing and creation is allowed, GetExistingSetNames below
            // returns an empty list, so the planner sees no name clashes.
            if (ResolveFolder(doc, request.FolderPath) == null && !request.CreateFolderIfMissing)
                throw new UserFacingException(
                    $"The folder \"{result.FolderDisplay}\" does not exist.\n\nTurn on \"Create folder if it does not exist\" or choose an existing folder.");

            // Plan before any Search is built or the document is modified.
            System.Collections.Generic.List<PlannedItem> plan = GenerationPlanner.Plan(accepted, GetExistingSetNames(request.FolderPath), request.DuplicateHandling);

            // Build every Search first so a bad condition fails before anything is written.
            var built = new System.Collections.Generic.List<(PlannedItem Planned, GenerationResultItem Row, Search Search)>();
            try
            {
                // Skipped items are excluded from the progress total. processed counts every build
                // attempt, failed ones included.
                int operable = plan.Count(p => p.Action != PlannedAction.Skip);
                int processed = 0;

                foreach (PlannedItem planned in plan)
                {
                    var row = new GenerationResultItem
                    {
                        Name = planned.FinalName,
                        ExpectedCount = planned.Definition.ExpectedCount,
                    };
                    result.Items.Add(row);

                    // Skipped items still get a row, but they are never built or written.
                    if (planned.Action == PlannedAction.Skip)
                    {
                        row.Outcome = GenerationOutcome.Skipped;
                        row.Message = planned.Reason;
                        continue;
                    }

                    // Reports before each build. With 5 planned items and 1 skip, this reports
                    // 0/4, 1/4, 2/4 and 3/4, then 4/4 at the write step.
                    progress?.Report(new ScanProgress(
                        request.VerifyCounts ? "Checking search results..." : "Preparing Search Sets...",
                        processed, operable, "Search Sets"));

                    // Yield so Cancel can run between Search Sets.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    // Throwing here leaves the outer finally to dispose the Searches built so far;
                    // no write has happened yet.
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        // A build failure marks only this row Failed and the loop goes on.
                        // FoundCount is set only when VerifyCounts is on.
                        Search search = BuildSearch(planned.Definition, request.Scan);
                        if (request.VerifyCounts)
                            row.FoundCount = search.FindAll(doc, false).Count;
                        built.Add((planned, row, search));
                    }
                    catch (System.Exception ex)
                    {
                        row.Outcome = GenerationOutcome.Failed;
                        row.Message = ErrorPresenter.ToFriendlyMessage(ex);
                        Logger.Error($"Search Set \"{planned.FinalName}\" could not be built", ex);
                    }
                    processed++;
                }

                progress?.Report(new ScanProgress("Writing Search Sets...", operable, operable, "Search Sets"));
                await Dispatcher.Yield(DispatcherPriority.Background);
                ct.ThrowIfCancellationRequested();

                // When every item was skipped or failed, no transaction is opened and no folder is
                // created.
                if (built.Count > 0)
                {
                    // tx can be null, in which case the writes below run without a transaction and
                    // the null-conditional calls do nothing.
                    Transaction tx = TryBeginTransaction(doc, $"EZ Search Sets: {built.Count} Search Sets");
                    try
                    {
                        // Create the folder inside the write, so a folder + set share one undo step.
                        EnsureFolder(doc, request.FolderPath);

                        // A failure inside Apply marks that row Failed but does not stop the loop,
                        // so the other sets are still written and committed.
                        foreach ((PlannedItem planned, GenerationResultItem row, Search search) in built)
                        {
                            try
                            {
                                string note = Apply(doc, request.FolderPath, planned, search);
                                // Any action that is neither Create nor Update maps to Replaced;
                                // Skip never reaches here because skipped items are not in built.
                                row.Outcome = planned.Action == PlannedAction.Create
                                    ? GenerationOutcome.Created
                                    : planned.Action == PlannedAction.Update
                                        ? GenerationOutcome.Updated
                                        : GenerationOutcome.Replaced;

                                // The comparison is ordinal, so a planner rename that only changes
                                // case also adds this note, for example "Walls" becoming "Walls
                                // (2)".
                                if (!string.Equals(planned.FinalName, planned.Definition.Name, System.StringComparison.Ordinal))
                                    row.Message = AppendMessage(row.Message, $"Created as \"{planned.FinalName}\" because \"{planned.Definition.Name}\" already exists.");
                                if (!string.IsNullOrEmpty(note))
                                    row.Message = AppendMessage(row.Message, note);
                                // N0 formats with group separators in the current culture, for
                                // example 1234 as "1,234" under en-US.
                                if (row.HasCountMismatch)
                                    row.Message = AppendMessage(row.Message, $"Search finds {row.FoundCount:N0} items; the scan counted {row.ExpectedCount:N0}.");
                            }
                            catch (System.Exception ex)
                            {
                                row.Outcome = GenerationOutcome.Failed;
                                row.Message = ErrorPresenter.ToFriendlyMessage(ex);
                                Logger.Error($"Search Set \"{planned.FinalName}\" failed", ex);
                            }
                        }

                        // Commit is reached only if EnsureFolder and the loop finish without
                        // throwing; otherwise only Dispose runs.
                        tx?.Commit();
                    }
                    finally
                    {
                        tx?.Dispose();
                    }
                }
            }
            finally
            {
                // Runs on success, cancellation and exceptions alike, disposing every Search that
                // was built, including those already written.
                foreach ((PlannedItem Planned, GenerationResultItem Row, Search Search) in built)
                    Search.Dispose();
            }

            // The totals are read from the GenerationResult built from the rows above.
            Logger.Info($"Generate into {result.FolderDisplay}: created {result.Created}, updated {result.Updated}, skipped {result.Skipped}, failed {result.Failed}, count warnings {result.Warnings}.");
            return result;
        }

        /// <summary>
        /// Example: Equals conditions A with values {x, y} and B with {p, q, r} give 2 × 3 = 6
        /// groups. A further NotEquals condition with 2 values keeps 6 groups but adds both of its
        /// conditions to each one. Throws UserFacingException when there are no conditions or too
        /// many groups.
        /// </summary>
        public Search BuildSearch(SearchSetDefinition definition, ValueScanResult scan)
        {
            if (definition.Conditions.Count == 0)
                throw new UserFacingException($"\"{definition.Name}\" has no search conditions.");

            // Each group ANDs one alternative of every condition (all of them for a negated
            // condition); the groups are joined by OR.
            var groups = new System.Collections.Generic.List<System.Collections.Generic.List<SearchCondition>>
            {
                new System.Collections.Generic.List<SearchCondition>(),
            };

            foreach (SearchConditionDefinition condition in definition.Conditions)
            {
                System.Collections.Generic.List<SearchCondition> alternatives = BuildAlternatives(condition, scan);

                // A negated condition must exclude every value, so all its alternatives are
                // appended to each group and ANDed. Otherwise this forms the cross product: each
                // existing group is copied once per alternative, with that alternative appended.
                // The seed is one empty group, so after the first condition there is one group
                // per alternative.
                groups = condition.Operator == SearchOperator.NotEquals || condition.Operator == SearchOperator.NotContains
                    ? groups
                        .Select(g => new System.Collections.Generic.List<SearchCondition>(g.Concat(alternatives)))
                        .ToList()
                    : groups
                        .SelectMany(g => alternatives.Select(a => new System.Collections.Generic.List<SearchCondition>(g) { a }))
                        .ToList();

                // Checked after each condition, so expansion stops as soon as the limit is passed.
                // Three conditions with 10 alternatives each give 10, then 100, then 1000 groups,
                // which throws at the third.
                if (groups.Count > MaxConditionGroups)
                    throw new UserFacingException(
                        $"\"{definition.Name}\" expands to more than {MaxConditionGroups} condition groups. Reduce the number of aliases.");
            }

            var search = new Search();
            // Starts from the whole model and searches each item and its descendants;
            // PruneBelowMatch stops the search below an item once it matches.
            search.Selection.SelectAll();
            search.Locations = SearchLocations.DescendantsAndSelf;
            search.PruneBelowMatch = true;

            for (int g = 0; g < groups.Count; g++)
            {
                for (int c = 0; c < groups[g].Count; c++)
                {
                    SearchCondition condition = groups[g][c];
                    // The first condition of every group after the first calls StartGroup to begin
                    // a new OR branch; the conditions inside a group stay ANDed. Group 0 needs no
                    // marker.
                    search.SearchConditions.Add(g > 0 && c == 0 ? condition.StartGroup() : condition);
                }
            }

            return search;
        }

        /// <summary>
        /// Exists and NotExists ignore the entered values. Nulls are removed, and duplicates are
        /// removed with the default case-sensitive string equality, so "Steel" and "steel" both
        /// remain.
        /// </summary>
        private System.Collections.Generic.List<SearchCondition> BuildAlternatives(SearchConditionDefinition definition, ValueScanResult scan)
        {
            SearchCondition has = HasProperty(definition.Property);
            System.Collections.Generic.List<string> values = definition.Values.Where(v => v != null).Distinct().ToList();

            var result = new System.Collections.Generic.List<SearchCondition>();

            switch (definition.Operator)
            {
                case SearchOperator.Exists:
                    result.Add(has);
                    return result;

                case SearchOperator.NotExists:
                    result.Add(has.Negate());
                    return result;
            }

            // For value operators, an empty list after filtering throws, naming the property.
            if (values.Count == 0)
                throw new UserFacingException($"No value given for {definition.Property.DisplayPath}.");

            foreach (string entered in values)
            {
                switch (definition.Operator)
                {
                    case SearchOperator.Equals:
                        // Raw scanned values are used only when the scan covers this same
                        // property. Otherwise, or when GetSearchValues returns null, the entered
                        // text is turned into a display-string value.
                        System.Collections.Generic.IReadOnlyList<VariantData> raws = scan != null && scan.Property.Equals(definition.Property)
                            ? scan.GetSearchValues(entered)
                            : null;

                        if (raws == null)
                        {
                            raws = new[] { VariantData.FromDisplayString(entered) };
                        }

                        // Several raw values can share one displayed string; listing each
                        // of them covers every item that shows the entered value.
                        foreach (VariantData raw in raws)
                        {
                            SearchCondition value1 = has.EqualValue(raw);
                            // Ignoring case applies only to display-string values; typed raw
                            // values are compared exactly as scanned.
                            if (definition.IgnoreCase && raw.IsDisplayString) value1 = value1.IgnoreStringValueCase();
                            result.Add(value1);
                        }
                        break;

                    case SearchOperator.NotEquals:
                        // One NotEqual condition per value. BuildSearch ANDs them, so an item must
                        // differ from every entered value.
                        result.Add(WithCase(has.CompareWith(SearchConditionComparison.NotEqual,
                                VariantData.FromDisplayString(entered)), definition));
                        break;

                    case SearchOperator.Contains:
                        result.Add(WithCase(has.DisplayStringContains(entered), definition));
                        break;

                    case SearchOperator.NotContains:
                        // Negates the per-value contains test. Like NotEquals, these are ANDed, so
                        // no entered value may appear in the display string.
                        result.Add(WithCase(has.DisplayStringContains(entered), definition).Negate());
                        break;

                    case SearchOperator.StartsWith:
                        // The wildcard pattern is built around the entered text, for example
                        // "Pipe" becomes "Pipe*" here and "*Pipe" for EndsWith.
                        result.Add(WithCase(has.DisplayStringWildcard(entered + "*"), definition));
                        break;

                    case SearchOperator.EndsWith:
                        result.Add(WithCase(has.DisplayStringWildcard("*" + entered), definition));
                        break;

                    default:
                        // Any other operator throws NotSupportedException rather than
                        // UserFacingException; GenerateAsync catches it and turns it into a
                        // friendly message for the row.
                        throw new System.NotSupportedException(definition.Operator.ToString());
                }
            }

            return result;
        }

        private static SearchCondition WithCase(SearchCondition condition, SearchConditionDefinition definition)
            => definition.IgnoreCase ? condition.IgnoreStringValueCase() : condition;

        /// <summary>
        /// Prefers the combined names found by the model service and falls back to the plain
        /// category and property names when none are found.
        /// </summary>
        private SearchCondition HasProperty(PropertyDefinition property)
        {
            if (_model.TryGetCombinedNames(property, out NamedConstant category, out NamedConstant name))
                return SearchCondition.HasPropertyByCombinedName(category, name);

            // Fallback for anything not found in the scanned model.
            return SearchCondition.HasPropertyByName(property.CategoryName, property.PropertyName);
        }

        /// <summary>
        /// Returns a note to add to the row, or null when there is nothing to report. The folder is
        /// looked up again each time because earlier writes may have replaced items in the tree.
        /// </summary>
        private string Apply(Document doc, System.Collections.Generic.IList<string> folderPath, PlannedItem planned, Search search)
        {
            DocumentSelectionSets selectionSets = doc.SelectionSets;
            GroupItem folder = ResolveFolder(doc, folderPath)
                ?? throw new UserFacingException("The destination folder disappeared while Search Sets were being created.");

            switch (planned.Action)
            {
                case PlannedAction.Create:
                    // Each Search Set gets its own Guid.
                    var created = new SelectionSet(search)
                    {
                        DisplayName = planned.FinalName,
                        Guid = System.Guid.NewGuid(),
                    };
                    selectionSets.AddCopy(folder, created);
                    return null;

                case PlannedAction.Update:
                {
                    (SelectionSet existing, int index) = FindSet(folder, planned.FinalName);
                    System.Guid originalGuid = existing.Guid;

                    // Keep the original Guid so clash tests that use this set stay linked.
                    var updated = (SelectionSet)existing.CreateCopy();
                    updated.Guid = originalGuid;
                    updated.CopyFrom(search);

                    selectionSets.ReplaceWithCopy(folder, index, updated);

                    // Reads the stored set back to check its Guid. A missing folder gives no note,
                    // but a missing set makes FindSet throw.
                    GroupItem after = ResolveFolder(doc, folderPath);
                    SelectionSet now = after != null ? FindSet(after, planned.FinalName).Set : null;
                    if (now != null && now.Guid != originalGuid)
                    {
                        Logger.Warn($"\"{planned.FinalName}\": GUID changed on update ({originalGuid} -> {now.Guid}).");
                        return "Updated, but Navisworks assigned a new identity: re-link any clash tests that used this set.";
                    }
                    return null;
                }

                case PlannedAction.Replace:
                {
                    // Reuses the old set's index, so the replacement keeps its position in the
                    // folder.
                    int index = FindSet(folder, planned.FinalName).Index;
                    // A replaced Search Set is brand new, so its Guid is fresh.
                    var replaced = new SelectionSet(search)
                    {
                        DisplayName = planned.FinalName,
                        Guid = System.Guid.NewGuid(),
                    };
                    selectionSets.ReplaceWithCopy(folder, index, replaced);
                    return null;
                }

                // Skip and any other action write nothing.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the first selection set whose name matches, ignoring case. Folders with the same
        /// name are passed over, and a missing name throws UserFacingException.
        /// </summary>
        private static (SelectionSet Set, int Index) FindSet(GroupItem folder, string name)
        {
            for (int i = 0; i < folder.Children.Count; i++)
            {
                if (folder.Children[i] is SelectionSet set
                    && string.Equals(set.DisplayName, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return (set, i);
                }
            }

            throw new UserFacingException($"\"{name}\" no longer exists in the destination folder.");
        }

        /// <summary>
        /// A null or empty path returns the root. Each segment matches only child folders, ignoring
        /// case, and the first match wins when names repeat.
        /// </summary>
        private static GroupItem ResolveFolder(Document doc, System.Collections.Generic.IList<string> folderPath)
        {
            GroupItem current = doc.SelectionSets.RootItem;
            if (folderPath == null)
                return current;

            foreach (string segment in folderPath)
            {
                current = current.Children
                                 .OfType<FolderItem>()
                                 .FirstOrDefault(f => string.Equals(f.DisplayName, segment, System.StringComparison.OrdinalIgnoreCase));
                if (current == null)
                    return null;
            }
            return current;
        }

        /// <summary>
        /// Creates missing levels from the top down, looking each prefix up again from the root.
        /// Example: for ["A","B","C"] with only A present, depth 1 is skipped, depth 2 adds B under
        /// A, and depth 3 finds the new B and adds C. At depth 1, the parent path is empty and
        /// resolves to the root.
        /// </summary>
        private static void EnsureFolder(Document doc, System.Collections.Generic.IList<string> folderPath)
        {
            if (folderPath == null) return;

            for (int depth = 1; depth <= folderPath.Count; depth++)
            {
                System.Collections.Generic.List<string> prefix = folderPath.Take(depth).ToList();
                if (ResolveFolder(doc, prefix) != null)
                    continue;

                GroupItem parent = ResolveFolder(doc, folderPath.Take(depth - 1).ToList());
                var folder = new FolderItem
                {
                    DisplayName = folderPath[depth - 1],
                    Guid = System.Guid.NewGuid(),
                };
                doc.SelectionSets.AddCopy(parent, folder);
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so generation continues without a single undo step.
        /// </summary>
        private static Transaction TryBeginTransaction(Document doc, string name)
        {
            try
            {
                return doc.BeginTransaction(name);
            }
            catch (System.Exception ex)
            {
                Logger.Warn("BeginTransaction failed; continuing without a single undo step", ex);
                return null;
            }
        }

        /// <summary>
        /// Joins with one space, for example "A." and "B." become "A. B."; an empty existing
        /// message returns add unchanged.
        /// </summary>
        private static string AppendMessage(string existing, string add)
            => string.IsNullOrEmpty(existing) ? add : existing + " " + add;
    }
}
