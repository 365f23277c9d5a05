/*
 * Turns an ordered list of item groups into a run of saved Navisworks viewpoints, one per step,
 * stored in a numbered folder under "EZ-4D". For each step it resets temporary appearance, hides
 * earlier Demolish items, recolours earlier Install items, hides or fades later Install items,
 * colours the current group, and saves a view through the COM bridge. Generate and GenerateAsync
 * both drive the same lazy iterator. PlaybackAsync and GetSavedRuns read runs back through the
 * .NET API. RegenerateStep rebuilds one view inside the run named by LastRunFolderName. Every
 * multi-step operation checks that the captured document is still the active, same-named file.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using GarriRex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AColor = Autodesk.Navisworks.Api.Color;

namespace GarriRex.Services
{
    public partial class ViewpointGenerationService
    {
        /// <summary>
        /// Arguments are (steps completed, total steps), e.g. (3, 10) after the third view is
        /// saved.
        /// </summary>
        public event Action<int, int>? ProgressChanged;
        public event Action<string>? RunStarted;
        public string? LastRunFolderName { get; set; }

        /// <summary>
        /// Always returns 0. Awaiting Task.Yield after each step hands control back to the caller's
        /// context between steps, so work is spread across continuations.
        /// </summary>
        public async Task<int> GenerateAsync(IList<PropertyValueGroup> orderedGroups, GenerationOptions options, CancellationToken cancellationToken)
        {
            foreach (var step in GenerateCore(orderedGroups, options, cancellationToken))
                await Task.Yield();
            return 0;
        }

        public int Generate(IList<PropertyValueGroup> orderedGroups, GenerationOptions options, CancellationToken cancellationToken)
        {
            // The body is empty on purpose: GenerateCore is an iterator, so nothing runs, not even
            // validation, until it is enumerated.
            foreach (var step in GenerateCore(orderedGroups, options, cancellationToken))
            {
            }
            return 0;
        }

        private IEnumerable<int> GenerateCore(IList<PropertyValueGroup> groups, GenerationOptions options, CancellationToken token)
        {
            // Because this is an iterator, validation errors surface on the first MoveNext, not
            // when Generate or GenerateAsync is called.
            Validate(groups, options);
            token.ThrowIfCancellationRequested();

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument ?? throw new InvalidOperationException("No document open.");
            // The document and its file name are captured once so EnsureDocument can detect a
            // switched or reopened document between steps.
            string fileName = doc.CurrentFileName;
            var state = ComApiBridge.State;
            var folder = GetOrCreateFolder(state, state.SavedViews(), "EZ-4D");

            // The next run number is one more than the highest leading number among existing
            // folders, e.g. "002 Run" and "005 Run" give 6 and the name "006 Run". Names without a
            // numeric first word are ignored, and an empty folder gives 1.
            int runNumber = 1;
            foreach (var item in folder.SavedViews())
            {
                if (item is InwOpFolderView existing && int.TryParse(existing.name.Split(' ')[0], out int number)) runNumber = Math.Max(runNumber, number + 1);
            }

            string runName = $"{runNumber:D3} Run";
            var run = GetOrCreateFolder(state, folder.SavedViews(), runName);
            // complete becomes true only after every step succeeds, so the finally block also
            // resets appearance on cancellation, exceptions, or early disposal of the iterator.
            bool complete = false;
            try
            {
                RunStarted?.Invoke(runName);
                for (int i = 0; i < groups.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    EnsureDocument(doc, fileName);
                    ApplyStep(doc, state, i, groups, options);
                    var view = CreateView(state, ViewName(i, groups[i], options));
                    run.SavedViews().Add(view);
                    ProgressChanged?.Invoke(i + 1, groups.Count);
                    // Yielding after each saved view is what lets GenerateAsync interleave with
                    // its caller.
                    yield return i;
                }
                token.ThrowIfCancellationRequested();
                EnsureDocument(doc, fileName);
                // Set only on success, so RegenerateStep always targets a finished run.
                LastRunFolderName = runName;
                complete = true;
            }
            finally
            {
                // The reset is skipped if another document is now active. On success the last
                // step's appearance is deliberately left on screen.
                if (!complete && ReferenceEquals(doc, Autodesk.Navisworks.Api.Application.ActiveDocument) && doc.CurrentFileName == fileName) ResetAppearance(doc, state);
            }
        }

        private static void Validate(IList<PropertyValueGroup> groups, GenerationOptions options)
        {
            if (groups == null || groups.Count == 0) throw new ArgumentException("No groups to process.");
            if (groups.Any(g => g == null || g.IsEmpty)) throw new ArgumentException("Every step must contain items.");
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (double.IsNaN(options.FutureTransparency) || options.FutureTransparency < 0 || options.FutureTransparency > 1) throw new ArgumentOutOfRangeException(nameof(options.FutureTransparency));

            // Maps each item to its step index. Repeats within one group are allowed, but an item
            // in two groups throws.
            var owners = new Dictionary<ModelItem, int>();
            for (int i = 0; i < groups.Count; i++)
                foreach (var item in groups[i].Items)
                {
                    if (owners.TryGetValue(item, out int existing) && existing != i)
                        throw new ArgumentException("An item belongs to more than one step. Clear conflicting assignments first.");
                    owners[item] = i;
                }

            // Walks every ancestor of each assigned item. For example, an assembly in step 1 and
            // one of its children in step 3 is rejected, because hiding or recolouring the parent
            // would also affect the child.
            foreach (var kv in owners)
                for (var parent = kv.Key.Parent; parent != null; parent = parent.Parent)
                    if (owners.TryGetValue(parent, out int owner) && owner != kv.Value)
                        throw new ArgumentException("A parent and child have different EZ-4D assignments. Clear one assignment before generating.");
        }

        private static void EnsureDocument(Document doc, string fileName)
        {
            // Throws OperationCanceledException, so callers that handle cancellation treat a
            // document switch the same way.
            if (!ReferenceEquals(doc, Autodesk.Navisworks.Api.Application.ActiveDocument) || doc.CurrentFileName != fileName)
                throw new OperationCanceledException("The document changed during the operation.");
        }

        private static void ResetAppearance(Document doc, InwOpState state)
        {
            doc.Models.ResetAllTemporaryMaterials();
            doc.Models.ResetAllHidden();
            state.OverrideResetAll();
        }

        private static void ApplyStep(Document doc, InwOpState state, int index, IList<PropertyValueGroup> groups, GenerationOptions options)
        {
                // Each step starts from a clean appearance, so its result never depends on what
                // the previous step left behind.
                ResetAppearance(doc, state);

                // Only groups before this index count as past; Demolish items from earlier steps
                // are hidden.
                var demolished = ToCollection(groups.Take(index).Where(g => g.StepType == StepType.Demolish).SelectMany(g => g.Items));
                if (demolished.Count > 0) doc.Models.SetHidden(demolished, true);

                // With PastKeepOriginal set, earlier Install items keep their model materials.
                if (!options.PastKeepOriginal)
                {
                    var past = ToCollection(groups.Take(index).Where(g => g.StepType == StepType.Install).SelectMany(g => g.Items));
                    if (past.Count > 0)
                    {
                        var c = options.PastColor;
                        doc.Models.OverrideTemporaryColor(past, AColor.FromByteRGB(c.R, c.G, c.B));
                        doc.Models.OverrideTemporaryTransparency(past, 0);
                    }
                }

                // Only later Install groups are hidden or faded; later Demolish groups are left as
                // they appear in the model.
                var future = ToCollection(groups.Skip(index + 1).Where(g => g.StepType == StepType.Install).SelectMany(g => g.Items));
                if (future.Count > 0)
                {
                    if (options.FutureTransparency >= 1) doc.Models.SetHidden(future, true);
                    else doc.Models.OverrideTemporaryTransparency(future, options.FutureTransparency);
                }

                // The current group is coloured last and forced fully opaque (transparency 0), so
                // it stands out against faded future items.
                var current = ToCollection(groups[index].Items);
                var colour = groups[index].StepColor;
                doc.Models.OverrideTemporaryColor(current, AColor.FromByteRGB(colour.R, colour.G, colour.B));
                doc.Models.OverrideTemporaryTransparency(current, 0);

                if (options.FitToSelection)
                {
                        // The selection grows with each step, covering every item up to and
                        // including the current one, so framing widens as the sequence progresses.
                        var selection = ToCollection(groups.Take(index + 1).SelectMany(g => g.Items).Distinct());
                        doc.CurrentSelection.CopyFrom(selection);
                        doc.ActiveView.FocusOnCurrentSelection();
                }
        }

        public async Task PlaybackAsync(string runFolderName, double delaySeconds, CancellationToken token)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument ?? throw new InvalidOperationException("No document open.");
            // The upper bound keeps the delay in milliseconds within int range, the largest delay
            // Task.Delay accepts.
            if (double.IsNaN(delaySeconds) || double.IsInfinity(delaySeconds) || delaySeconds < 0 || delaySeconds > int.MaxValue / 1000.0)
                throw new ArgumentOutOfRangeException(nameof(delaySeconds));
            string fileName = doc.CurrentFileName;
            var folder = doc.SavedViewpoints.RootItem.Children.OfType<FolderItem>().FirstOrDefault(f => f.DisplayName == "EZ-4D");
            var run = folder?.Children.OfType<FolderItem>().FirstOrDefault(f => f.DisplayName == runFolderName)
                ?? throw new InvalidOperationException("The generated run no longer exists. Generate viewpoints again.");
            var views = run.Children.OfType<SavedViewpoint>().ToList();
            if (views.Count == 0) throw new InvalidOperationException("The selected run has no saved viewpoints.");

            foreach (var view in views)
            {
                token.ThrowIfCancellationRequested();
                EnsureDocument(doc, fileName);
                doc.SavedViewpoints.CurrentSavedViewpoint = view;
                // Passing the token to Task.Delay lets cancellation interrupt the wait itself, not
                // just the next iteration.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token);
            }
        }

        public IReadOnlyList<SavedRunInfo> GetSavedRuns()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            var folder = doc?.SavedViewpoints.RootItem.Children.OfType<FolderItem>().FirstOrDefault(f => f.DisplayName == "EZ-4D");
            if (folder == null) return new List<SavedRunInfo>();
            // Runs with no viewpoints are dropped. Reverse lists the last folder in tree order
            // first.
            return folder.Children.OfType<FolderItem>()
                .Select(f => new SavedRunInfo { FolderName = f.DisplayName, ViewCount = f.Children.OfType<SavedViewpoint>().Count() })
                .Where(r => r.ViewCount > 0)
                .Reverse()
                .ToList();
        }

        public void RegenerateStep(int index, IList<PropertyValueGroup> groups, GenerationOptions options)
        {
            Validate(groups, options);
            if (index < 0 || index >= groups.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (LastRunFolderName == null) throw new InvalidOperationException("Generate all viewpoints first.");
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument ?? throw new InvalidOperationException("No document open.");
            var state = ComApiBridge.State;
            var root = FindFolder(state.SavedViews(), "EZ-4D") ?? throw new InvalidOperationException("EZ-4D folder not found.");
            var run = FindFolder(root.SavedViews(), LastRunFolderName) ?? throw new InvalidOperationException($"Run folder '{LastRunFolderName}' not found.");

            // The prefix matches ViewName's numbering, e.g. index 4 gives "005 - ".
            string prefix = $"{index + 1:D3} - ";
            InwOpView? found = null;
            var views = run.SavedViews();
            int position = 0; // 1-based index for Replace
            // position is incremented for every entry, including non-view entries, so it stays
            // aligned with the collection's own positions.
            foreach (object raw in views)
            {
                position++;
                if (raw is InwOpView v && v.name.StartsWith(prefix, StringComparison.Ordinal)) { found = v; break; }
            }
            if (found == null) throw new InvalidOperationException("Step not found in the saved run. Generate all viewpoints again.");

            ApplyStep(doc, state, index, groups, options);
            // ApplyStep runs before the view is created so the replacement captures this step's
            // appearance. That appearance stays on screen afterwards.
            views.Replace(position, CreateView(state, ViewName(index, groups[index], options)));
        }

        /// <summary>
        /// For example, index 0, prefix "EZ-4D" and DisplayValue "Level 1" give "001 - EZ-4D -
        /// Level 1".
        /// </summary>
        private static string ViewName(int index, PropertyValueGroup group, GenerationOptions options) => $"{index + 1:D3} - {options.NamePrefix} - {group.DisplayValue}";
        private static ModelItemCollection ToCollection(IEnumerable<ModelItem> items) { var c = new ModelItemCollection(); foreach (var i in items) c.Add(i); return c; }
        private static InwOpFolderView GetOrCreateFolder(InwOpState state, InwSavedViewsColl parent, string name)
        {
            var existing = FindFolder(parent, name); if (existing != null) return existing;
            var f = (InwOpFolderView)state.ObjectFactory(nwEObjectType.eObjectType_nwOpFolderView);
            f.name = name;
            parent.Add(f);
            // Looks the folder up again after adding it and returns the entry found in the
            // collection, throwing if it is not there.
            return FindFolder(parent, name) ?? throw new InvalidOperationException("Could not create the saved viewpoint folder.");
        }
        private static InwOpFolderView? FindFolder(InwSavedViewsColl views, string name)
        {
            // Returns the first folder whose name matches exactly, using case-sensitive
            // comparison; non-folder entries are skipped.
            foreach (object raw in views)
                if (raw is InwOpFolderView f && f.name == name) return f;
            return null;
        }
    }
}
