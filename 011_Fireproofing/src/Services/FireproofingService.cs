/*
 * Turns steel framing and columns from the host model or its linked models into fireproofing
 * coatings. Each coating is a closed solid made by blending an enlarged copy of a member's end
 * outline to its other end, and it is stored as a tagged DirectShape in the host. Collect gathers
 * targets from one source document, optionally limited by a host view, a workset and a level. Run
 * builds and writes their coatings in one transaction, with a sub-transaction per member, and
 * stores a record with each shape's key and signature. CheckShapes compares those records against
 * the live sources, and Regenerate passes that verdict back into Run with the recorded specs and
 * worksets. The geometry helpers work in the source document's coordinates and apply the link
 * transform last, so the solids end up in host coordinates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Fireproofing.Logging;
using Fireproofing.Models;
using Fireproofing.Services;
using Fireproofing.Views;

namespace Fireproofing.Services
{
    public sealed class FireproofingService
    {
        // The own-element tag: ApplicationId identifies the add-in, ApplicationDataId
        // names the source: "{HostKey}|{element UniqueId}" for host elements,
        // "{link instance UniqueId}|{element UniqueId}" for linked ones.
        public const string ApplicationId = "SELTELOR.Fireproofing";
        public const string HostKey = "host";
        public const string MaterialName = "EZ Fireproofing (SFRM)";
        private const string TypeName = "Fireproof";

        // The framing members eligible for fireproofing.
        public static readonly BuiltInCategory[] FramingCategories =
        {
            BuiltInCategory.OST_StructuralFraming
        };

        /// <summary>
        /// Both structural and architectural columns are handled as columns, and Collect adds these
        /// categories to the framing ones.
        /// </summary>
        public static readonly BuiltInCategory[] ColumnCategories =
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Columns
        };

        /// <summary>
        /// The host document: shapes, types, materials and worksets are created and deleted here,
        /// while linked sources are only read through it.
        /// </summary>
        private readonly Document _doc;

        public FireproofingService(Document hostDocument)
        {
            _doc = hostDocument;
        }

        /// <summary>
        /// Lists the placements of a source document in the host. The host itself yields a single
        /// null entry, which Collect reads as "not linked". A linked document yields each link
        /// instance whose loaded document equals it, so a model placed twice gives two entries, and
        /// a model that no instance has loaded gives none, which makes Collect return an empty
        /// list.
        /// </summary>
        public IList<RevitLinkInstance> InstancesOf(Document source)
        {
            if (source.Equals(_doc))
            {
                return new[] { (RevitLinkInstance)null };
            }
            return new FilteredElementCollector(_doc)
                       .OfClass(typeof(RevitLinkInstance))
                       .Cast<RevitLinkInstance>()
                       .Where(i => i.GetLinkDocument()?.Equals(source) == true)
                       .ToList();
        }

        /// <summary>
        /// The steel in the source that lands inside the scope. With a scope view, the
        /// host view decides what is collected, for the host and for each link instance.
        /// </summary>
        public List<FireproofTarget> Collect(Document source, WorksetId workset, BuiltInCategory? extraCategory, View scopeView, string level)
        {
            // The framing and column categories plus the optional extra category, which is added
            // only when it is not already in the list.
            var categories = FramingCategories.Concat(ColumnCategories).ToList();
            if (extraCategory.HasValue && !categories.Contains(extraCategory.Value))
            {
                categories.Add(extraCategory.Value);
            }
            // Without a scope view the source is collected once and reused for every
            // instance of it.
            IList<Element> sourceScope = null;
            // Applies the category, workset and design-option filters to whichever collector it is
            // given, so the host-view path and the whole-document path select elements the same
            // way.
            Func<FilteredElementCollector, IList<Element>> steel = collector =>
            {
                collector = collector
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType();
                // A null or invalid workset id means no workset restriction.
                if (workset != null && workset != WorksetId.InvalidWorksetId)
                {
                    collector = collector.WherePasses(new ElementWorksetFilter(workset));
                }
                // Design options: only elements of the main model or of the primary option.
                collector = collector.WherePasses(new LogicalOrFilter(new ElementFilter[]
                {
                    new ElementDesignOptionFilter(ElementId.InvalidElementId),
                    new PrimaryDesignOptionMemberFilter()
                }));
                return collector.ToElements();
            };

            var targets = new List<FireproofTarget>();
            foreach (RevitLinkInstance link in InstancesOf(source))
            {
                IList<Element> inScope;
                if (scopeView != null)
                {
                    // A host-view collector given a link id gathers that link's elements visible
                    // in the host view for this one instance, so two instances of the same link
                    // can yield different members.
                    inScope = link == null
                        ? steel(new FilteredElementCollector(_doc, scopeView.Id))
                        : steel(new FilteredElementCollector(_doc, scopeView.Id, link.Id));
                }
                else
                {
                    // The first instance fills the cache and later instances reuse the same
                    // elements, each paired with its own link instance so that its coating is
                    // placed at that instance.
                    inScope = sourceScope ?? (sourceScope = steel(new FilteredElementCollector(source)));
                }
                targets.AddRange(inScope.Select(e => new FireproofTarget(e, link)));
            }
            // The level is decided on the resolved target.
            if (!string.IsNullOrEmpty(level))
            {
                // The comparison ignores case, so a filter of "level 2" keeps targets whose Level
                // reads "Level 2". A target with a null Level fails any non-empty filter.
                targets = targets.Where(t => string.Equals(t.Level, level, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return targets;
        }

        /// <summary>
        /// All targets in one transaction, each through a sub-transaction, so a single
        /// failed or degenerate member does not roll back the members already
        /// handled. The steel check is cached per document and material id.
        /// </summary>
        public FireproofingResult Run(IList<FireproofTarget> targets, Func<FireproofTarget, MemberSpec> specFor,
                                      RunOptions options, ProgressReporter progress,
                                      ICollection<ElementId> removeShapes = null,
                                      Func<FireproofTarget, WorksetId> worksetFor = null)
        {
            // The run's output workset choice is checked against the host before any transaction
            // opens.
            FireproofWorksets.Validate(_doc, options.OutputWorksetId, options.NewWorksetName);
            // Where a group of targets lands; without worksetFor every target keeps the
            // single output workset.
            var worksets = targets.GroupBy(target => target.Key)
                                  .ToDictionary(g => g.Key, g => worksetFor?.Invoke(g.First()) ?? options.OutputWorksetId);
            // Targets that share a key are grouped, so the first of them decides the workset for
            // all. Each distinct non-null workset is checked. A null entry is resolved later, at
            // creation, to the run's own workset.
            foreach (WorksetId id in worksets.Values.Where(id => id != null).Distinct())
            {
                FireproofWorksets.Validate(_doc, id, null);
            }
            // Members counts every target, including those later skipped as not steel, those
            // without geometry and those that failed.
            var result = new FireproofingResult { Members = targets.Count };
            var timer = Stopwatch.StartNew();
            // A single matcher serves the whole run, so its material cache is shared across
            // targets and across documents.
            var matcher = new SteelMaterialMatcher(options.MaterialKeyword);
            var geometryOptions = new Options { ComputeReferences = false };

            using (var transaction = new Transaction(_doc, "EZ Fireproofing"))
            {
                // From here on, type and material creation, workset creation, parameter binding
                // and removals all belong to this transaction. They are undone together if it
                // rolls back or is left unfinished.
                transaction.Start();
                // Warnings are dismissed so no dialog opens in the middle of the run.
                FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new WarningSwallower());
                transaction.SetFailureHandlingOptions(failureOptions);

                // The workset goes in inside the transaction so a cancel rolls it back too.
                WorksetId workset = options.OutputWorksetId;
                if (options.NewWorksetName != null)
                {
                    // The trimmed name is used. This workset is the fallback for any target whose
                    // own workset entry is null.
                    workset = Workset.Create(_doc, options.NewWorksetName.Trim()).Id;
                }
                // Own shapes from the same sources, to swap out per target.
                var ownShapes = options.ReplaceExisting
                    ? OurShapes().Where(ds => ds.ApplicationDataId != null && worksets.ContainsKey(ds.ApplicationDataId))
                                 .GroupBy(ds => ds.ApplicationDataId)
                                 .ToDictionary(group => group.Key, group => group.Select(ds => ds.Id).ToList())
                    : new Dictionary<string, List<ElementId>>();

                // Bindings are ensured before any shape has its parameters set in
                // CreateDirectShape.
                FireproofParameters.EnsureBound(_doc);

                // Shapes whose source member is gone; removing them is part of the run.
                if (removeShapes != null && removeShapes.Count > 0)
                {
                    // All ids are deleted in one call. Removed counts the ids passed in.
                    _doc.Delete(removeShapes);
                    result.Removed = removeShapes.Count;
                }
                // The type and the material are looked up by name and created only when missing.
                // This has to happen after Start because creating them changes the document.
                ElementId typeId = GetOrCreateType();
                var solidOptions = new SolidOptions(GetOrCreateMaterial(), ElementId.InvalidElementId);

                for (int i = 0; i < targets.Count; i++)
                {
                    // The cancel check is outside the per-member try, so a cancel is not counted
                    // as a failed member. It leaves the loop, and disposing the started
                    // transaction rolls back everything.
                    progress?.ThrowIfCancelled();
                    progress?.Report(i, targets.Count, $"Member {i + 1} of {targets.Count}: {targets[i].Section}");

                    FireproofTarget target = targets[i];
                    try
                    {
                        // Members from a document whose title marks it as IFC bypass the material
                        // check even when CheckMaterial is set.
                        if (options.CheckMaterial && !IsIfcDocument(target.Element.Document) && !matcher.IsSteel(target.Element))
                        {
                            result.NotSteel++;
                            continue;
                        }
                        MemberSpec spec = specFor(target);
                        // BuildMember only makes in-memory solids, so a member with nothing to
                        // coat is counted as NoGeometry before any sub-transaction opens.
                        BuiltMember built = BuildMember(target, spec, geometryOptions, solidOptions);
                        if (built.Solids.Count == 0)
                        {
                            result.NoGeometry++;
                            continue;
                        }
                        using (var member = new SubTransaction(_doc))
                        {
                            member.Start();
                            // A null workset for this key, for example a Regenerate entry from a
                            // non-workshared host, falls back to the run's workset.
                            int created = CreateDirectShape(target, spec, built, typeId, worksets[target.Key] ?? workset);
                            if (created == 0)
                            {
                                // Nothing usable; the sub-transaction must be closed either way.
                                member.RollBack();
                                result.NoGeometry++;
                                continue;
                            }
                            // With "Replace existing", the old coatings are removed in the
                            // same member transaction, so that a rolled-back member keeps
                            // its old coating and only a successful member loses it.
                            List<ElementId> stale;
                            // Stale ids are looked up by the target's key, which is the
                            // ApplicationDataId written on the earlier shape.
                            ownShapes.TryGetValue(target.Key, out stale);
                            if (stale != null && stale.Count > 0)
                            {
                                _doc.Delete(stale);
                            }
                            if (member.Commit() != TransactionStatus.Committed)
                            {
                                // The sub-transaction did not commit and there is no
                                // error to catch, so the member would be silently lost.
                                throw new InvalidOperationException("The fireproofing member could not be committed.");
                            }
                            // Dropping the key after a success stops a later target with the same
                            // key from trying to delete the same, already deleted ids again.
                            ownShapes.Remove(target.Key);
                            result.Replaced += stale?.Count ?? 0;
                            result.Created++;
                            result.Solids += created;
                            result.Area += built.Area;
                            result.Volume += built.Volume;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception counts the member as failed. If the exception came after
                        // the sub-transaction started, disposing that sub-transaction rolls back
                        // its changes, and the main transaction goes on with the next member.
                        result.Failed++;
                        Log.Warn($"Fireproofing failed for element {target.Element.Id} in '{target.Element.Document.Title}'.", ex);
                    }
                }

                progress?.ThrowIfCancelled();
                progress?.Report(targets.Count, targets.Count, "Finishing...");
                // Nothing created into the new workset means nothing should come of it either.
                if (options.NewWorksetName != null && result.Created == 0)
                {
                    // Removed is reset because the deletions of removeShapes are undone along with
                    // everything else. Replaced can only be non-zero with Created, so it is zero
                    // here already.
                    transaction.RollBack();
                    result.Removed = result.Replaced = 0;
                }
                else
                {
                    // A main commit that does not report Committed becomes an exception, so the
                    // caller never gets counts for changes that were not kept.
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException("The fireproofing transaction was not committed. Nothing was changed.");
                    }
                    if (workset != null)
                    {
                        // The workset name is read after the commit, from whichever workset served
                        // as the run's fallback.
                        result.OutputWorksetName = _doc.GetWorksetTable().GetWorkset(workset)?.Name;
                    }
                }
            }
            // Elapsed spans validation, geometry building, creation and commit.
            result.Elapsed = timer.Elapsed;
            Log.Info($"Run: {result.Members} members, {result.Created} created, {result.NotSteel} not steel, {result.NoGeometry} without usable geometry, {result.Failed} failed, {result.Replaced} replaced, {result.Removed} removed, {result.Elapsed.TotalSeconds:0.0}s.");
            return result;
        }

        // An IFC model is recognized by its title; its members skip the material check.
        private static bool IsIfcDocument(Document doc)
        {
            // The test looks for the three letters anywhere in the title and ignores case, so a
            // title such as "Frame_Ifc_export" counts as IFC.
            return doc.Title.IndexOf("ifc", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ownership is decided only by the ApplicationId tag, not by category or type. The replace
        /// step, CheckShapes and AllRecords all find their shapes here, and each enumeration runs a
        /// fresh collector.
        /// </summary>
        private IEnumerable<DirectShape> OurShapes()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == ApplicationId);
        }

        /// <summary>
        /// The type is matched by both name and Generic Model category, so a same-named type in
        /// another category is not reused.
        /// </summary>
        private ElementId GetOrCreateType()
        {
            var existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(DirectShapeType))
                .Cast<DirectShapeType>()
                .FirstOrDefault(x => x.Name == TypeName && x.Category?.BuiltInCategory == BuiltInCategory.OST_GenericModel);
            if (existing != null)
            {
                return existing.Id;
            }
            return DirectShapeType.Create(_doc, TypeName, new ElementId(BuiltInCategory.OST_GenericModel)).Id;
        }

        private ElementId GetOrCreateMaterial()
        {
            // The material is matched by name alone. An existing material of that name is reused
            // as it is, and its color and class are left unchanged.
            var existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.Material))
                .FirstOrDefault(m => m.Name == MaterialName);
            if (existing != null)
            {
                return existing.Id;
            }
            ElementId id = Autodesk.Revit.DB.Material.Create(_doc, MaterialName);
            var material = (Autodesk.Revit.DB.Material)_doc.GetElement(id);
            // Only a newly created material gets the color and class set here.
            material.Color = new Color(247, 148, 29);
            material.MaterialClass = "Fireproofing";
            return id;
        }

        /// <summary>One member's solids, one DirectShape, tags, and steel accounting.</summary>
        private int CreateDirectShape(FireproofTarget target, MemberSpec spec, BuiltMember built, ElementId typeId, WorksetId workset)
        {
            // The shape is created first and deleted again when no solid is accepted. In that case
            // the caller's sub-transaction also rolls back.
            DirectShape ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = ApplicationId;
            // This key is what the replace step in Run matches on and what CheckShapes later
            // splits and resolves.
            ds.ApplicationDataId = target.Key;
            ds.SetTypeId(typeId);
            int count = 0;
            // Solids are appended one at a time, so a solid the shape rejects is logged and
            // skipped without losing the others. The return value counts only the accepted solids.
            foreach (Solid solid in built.Solids)
            {
                try
                {
                    ds.AppendShape(new List<GeometryObject> { solid });
                    count++;
                }
                catch (Exception ex)
                {
                    Log.Debug($"Solid rejected for element {target.Element.Id}: {ex.Message}");
                }
            }
            if (count == 0)
            {
                _doc.Delete(ds.Id);
                return 0;
            }

            // The workset is assigned only once the shape is known to hold at least one solid.
            FireproofWorksets.Assign(ds, workset);

            // The own parameters describe the coating and its source member; the
            // comments summarize them for schedules.
            string source = $"{target.Element.Document.Title} | {target.Element.Id.Value}";
            FireproofParameters.Set(ds, FireproofParameters.Thickness, spec.Thickness);
            FireproofParameters.Set(ds, FireproofParameters.Rating, spec.Rating);
            FireproofParameters.Set(ds, FireproofParameters.Profile, spec.Profile.ToString());
            FireproofParameters.Set(ds, FireproofParameters.Section, target.Section);
            FireproofParameters.Set(ds, FireproofParameters.Level, target.Level);
            FireproofParameters.Set(ds, FireproofParameters.Source, source);
            FireproofParameters.Set(ds, FireproofParameters.Area, built.Area);
            FireproofParameters.Set(ds, FireproofParameters.Volume, built.Volume);
            Parameter comments = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // The comment is skipped when the parameter is missing or read-only.
            if (comments != null && !comments.IsReadOnly)
            {
                comments.Set($"Fireproofing {spec.ThicknessLabel} {spec.Rating} | {source}");
            }
            // The stored Signature is what CheckShapes compares against the live member to decide
            // between Current and Changed, and the stored Spec is what Regenerate rebuilds with.
            ShapeData.Write(ds, new ShapeRecord
            {
                Key = target.Key,
                Signature = target.Signature(),
                SourceModel = target.Element.Document.Title,
                SourceElementId = target.Element.Id.Value,
                Section = target.Section,
                Level = target.Level,
                IsColumn = target.IsColumn,
                Spec = spec,
                Area = built.Area,
                Volume = built.Volume,
                CreatedUtc = DateTime.UtcNow,
            });
            return count;
        }

        /// <summary>Which coatings are out of date. Reads from the Revit model only.</summary>
        public List<ShapeEntry> CheckShapes()
        {
            var entries = new List<ShapeEntry>();
            foreach (DirectShape ds in OurShapes())
            {
                ShapeRecord record = ShapeData.Read(ds);
                // Shapes without a readable record, key or spec are left out of the list entirely,
                // so Regenerate neither rebuilds nor removes them.
                if (record?.Key == null || record.Spec == null)
                {
                    continue;
                }
                var entry = new ShapeEntry
                {
                    ShapeId = ds.Id,
                    Record = record,
                    WorksetId = _doc.IsWorkshared ? ds.WorksetId : null,
                };
                entries.Add(entry);
                // A valid key has exactly two parts, for example "host|" followed by an element
                // UniqueId. Any other shape of key is treated as orphaned.
                string[] parts = record.Key.Split('|');
                if (parts.Length != 2)
                {
                    entry.State = ShapeState.SourceDeleted;
                    continue;
                }
                // A link instance that is present but not loaded is not reported as
                // deleted, so its coatings are not removed on regeneration.
                RevitLinkInstance instance = null;
                Document sourceDoc = _doc;
                if (parts[0] != HostKey)
                {
                    // The string overload of GetElement looks elements up by UniqueId. A missing
                    // link instance marks the shape as deleted.
                    instance = _doc.GetElement(parts[0]) as RevitLinkInstance;
                    if (instance == null)
                    {
                        entry.State = ShapeState.SourceDeleted;
                        continue;
                    }
                    sourceDoc = instance.GetLinkDocument();
                    if (sourceDoc == null)
                    {
                        entry.State = ShapeState.LinkNotLoaded;
                        continue;
                    }
                }
                // The second part is the element's UniqueId in the resolved source document.
                Element element = sourceDoc.GetElement(parts[1]);
                if (element == null)
                {
                    entry.State = ShapeState.SourceDeleted;
                    continue;
                }
                // The live target is built the same way Collect builds it, so its signature is
                // comparable with the stored one. Regenerate reuses this target when it rebuilds
                // the coating.
                var target = new FireproofTarget(element, instance);
                entry.Target = target;
                entry.State = target.Signature() == record.Signature
                    ? ShapeState.Current
                    : ShapeState.Changed;
            }
            return entries;
        }

        /// <summary>
        /// Every fireproofing element we own, with its record.
        /// </summary>
        public List<ShapeRecord> AllRecords()
        {
            // Unlike CheckShapes, this keeps records that lack a key or a spec. It drops only
            // shapes whose record cannot be read.
            return OurShapes().Select(ShapeData.Read).Where(r => r != null).ToList();
        }

        /// <summary>
        /// Re-fireproof the changed members with their recorded settings, remove the
        /// shapes of members that are gone, and leave everything still matching
        /// untouched. One transaction, the same cancel/rollback rules as a run.
        /// </summary>
        public FireproofingResult Regenerate(IList<ShapeEntry> entries, ProgressReporter progress)
        {
            // Only Changed entries with a resolved target are rebuilt. Entries that repeat a key
            // collapse to the first one, which the two ToDictionary calls below need because they
            // throw on duplicate keys.
            List<ShapeEntry> changed = entries.Where(e => e.State == ShapeState.Changed && e.Target != null)
                                              .GroupBy(e => e.Target.Key)
                                              .Select(g => g.First())
                                              .ToList();
            var specs = changed.ToDictionary(e => e.Target.Key, e => e.Record.Spec);
            // Every re-fireproofed member goes back to the workset it already sits in.
            var worksets = changed.ToDictionary(e => e.Target.Key, e => e.WorksetId);
            // Only SourceDeleted shapes are removed. LinkNotLoaded and Current shapes are left
            // untouched.
            List<ElementId> remove = entries.Where(e => e.State == ShapeState.SourceDeleted)
                                            .Select(e => e.ShapeId)
                                            .ToList();
            // The material check is skipped; the member was steel when it was fireproofed.
            return Run(changed.Select(e => e.Target).ToList(),
                       t => specs[t.Key],
                       new RunOptions { CheckMaterial = false, ReplaceExisting = true },
                       progress, remove, t => worksets[t.Key]);
        }

        /// <summary>
        /// Builds one member's coating solids in host coordinates and measures them. For each steel
        /// solid it picks an axis, takes the end outlines, grows each one by the thickness or boxes
        /// it, blends lower to upper and optionally cuts away everything above the top of steel.
        /// Volume and area count only the solids that produced a coating.
        /// </summary>
        private static BuiltMember BuildMember(FireproofTarget target, MemberSpec spec, Options options, SolidOptions solidOptions)
        {
            Element element = target.Element;
            // Host targets have no link transform, so the identity keeps their geometry in place.
            var link = target.LinkTransform ?? Transform.Identity;
            var locationCurve = element.Location as LocationCurve;
            // The structural axis: along the line of the member for framing, and Z for columns.
            XYZ axis = locationCurve != null
                ? (locationCurve.Curve.GetEndPoint(0) - locationCurve.Curve.GetEndPoint(1)).Normalize()
                : target.IsColumn ? XYZ.BasisZ : null;

            var built = new BuiltMember();
            // Solids without faces are dropped. EnumerateSolids passes every solid through, empty
            // ones included.
            var solids = EnumerateSolids(element.get_Geometry(options)).Where(s => s.Faces.Size > 0).ToList();
            double memberVolume = 0;
            double lateral = 0;
            double? topOfSteel = null;
            Solid cutter = null;
            // The top flange is left uncoated only for framing members, never for columns.
            if (spec.SkipTopFlange && !target.IsColumn)
            {
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                // Without a location curve, the longest straight edge of the first solid stands in
                // for the run direction.
                XYZ run = axis ?? (solids.Count > 0 ? LongestLineDirection(solids[0].Edges) : null);
                // Only a horizontal member has its top flange left uncoated.
                if (bb != null && run != null && Math.Abs(link.OfVector(run).Z) < 0.05)
                {
                    // The box corners pass through the box's own transform and the link transform,
                    // so topOfSteel is the highest host Z of the member's box.
                    var (mn, mx) = TransformedExtents(bb, link.Multiply(bb.Transform));
                    topOfSteel = mx.Z;
                    // The space above the top of steel, across the plan extent of the
                    // member, is cut away from the coating.
                    cutter = CutterAbove(mn, mx, spec.Thickness, solidOptions);
                }
            }
            foreach (Solid solid in solids)
            {
                try
                {
                    // Without a member axis, each solid uses its own longest straight edge. A
                    // solid with no straight edge is skipped.
                    XYZ axisLocal = axis ?? LongestLineDirection(solid.Edges);
                    if (axisLocal == null)
                    {
                        continue;
                    }
                    int coatedBefore = built.Solids.Count;
                    List<(CurveLoop lower, CurveLoop upper)> sections;
                    // The IFC path can return several outline pairs per solid. The end-face path
                    // returns null unless it finds exactly two end outlines.
                    if (spec.IfcWorkflow)
                    {
                        sections = CrossSectionsFromFacePairs(solid.Faces, axisLocal, spec, link);
                    }
                    else
                    {
                        sections = CrossSectionsFromEndFaces(solid.Faces, axisLocal, spec, link);
                        if (sections == null)
                        {
                            continue;
                        }
                    }
                    foreach ((CurveLoop lower, CurveLoop upper) in sections)
                    {
                        try
                        {
                            // Blending two closed outlines gives a filled prism that also encloses
                            // the steel, which is why the steel volume is subtracted further down.
                            Solid coating = GeometryCreationUtilities.CreateBlendGeometry(lower, upper, null, solidOptions);
                            if (cutter != null)
                            {
                                coating = BooleanOperationsUtils.ExecuteBooleanOperation(coating, cutter, BooleanOperationsType.Difference);
                            }
                            // Empty or near-zero results are discarded, including a blend that the
                            // cutter removed entirely.
                            if (coating != null && coating.Volume > 1e-9)
                            {
                                built.Solids.Add(coating);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Debug($"Blend failed for element {element.Id}: {ex.Message}");
                        }
                    }
                    // Only a solid that got a coating counts toward the steel volume and area.
                    if (built.Solids.Count > coatedBefore)
                    {
                        // A negative steel volume contributes nothing.
                        memberVolume += Math.Max(0, solid.Volume);
                        lateral += LateralArea(solid, axisLocal, link, topOfSteel);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"Cross-section extraction failed for element {element.Id}: {ex.Message}");
                }
            }
            // Coating volume minus enclosed steel, floored at zero. For example, blends totalling
            // 2.4 cubic feet around 2.0 cubic feet of steel give 0.4.
            built.Volume = Math.Max(0, built.Solids.Sum(s => s.Volume) - memberVolume);
            XYZ areaAxis = axis ?? (solids.Count > 0 ? LongestLineDirection(solids[0].Edges) : null);
            // Contour uses the side area of the steel solids. Box uses the side faces of the
            // coating solids, with the axis mapped into host coordinates because those solids are
            // already there, so the identity transform is passed.
            built.Area = spec.Profile == FireproofProfile.Contour ? lateral
                : areaAxis == null ? 0 : built.Solids.Sum(s => LateralArea(s, link.OfVector(areaAxis), Transform.Identity, topOfSteel));
            return built;
        }

        /// <summary>
        /// The area of the faces that run along the axis. Planar end faces are skipped,
        /// and so is the top face at the top of steel when the top flange is left uncoated.
        /// </summary>
        private static double LateralArea(Solid solid, XYZ axis, Transform toHost, double? topOfSteel)
        {
            // Planar faces whose normal meets the axis with an absolute dot product above 0.1 are
            // skipped as end faces. Curved faces are always counted.
            double area = 0;
            foreach (Face face in solid.Faces)
            {
                if (face is PlanarFace planar)
                {
                    if (Math.Abs(planar.FaceNormal.DotProduct(axis)) > 0.1)
                    {
                        continue;
                    }
                    if (topOfSteel.HasValue)
                    {
                        XYZ normal = toHost.OfVector(planar.FaceNormal);
                        double z = toHost.OfPoint(planar.Origin).Z;
                        // The top-face test runs in host coordinates: the face must point up, with
                        // normal Z above 0.99, and lie within 0.01 of topOfSteel.
                        if (normal.Z > 0.99 && Math.Abs(z - topOfSteel.Value) < 0.01)
                        {
                            continue;
                        }
                    }
                }
                area += face.Area;
            }
            return area;
        }

        /// <summary>
        /// A slab that starts at the top of steel and rises by thickness plus 1 (Revit's internal
        /// feet). Its plan is the member's extents grown by that same height on every side. For a
        /// thickness of 0.05, the slab is 1.05 high and extends 1.05 beyond each side.
        /// </summary>
        private static Solid CutterAbove(XYZ min, XYZ max, double thickness, SolidOptions options)
        {
            double height = thickness + 1;
            double z = max.Z;
            var p1 = new XYZ(min.X - height, min.Y - height, z);
            var p2 = new XYZ(max.X + height, min.Y - height, z);
            var p3 = new XYZ(max.X + height, max.Y + height, z);
            var p4 = new XYZ(min.X - height, max.Y + height, z);
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1),
            });
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height, options);
        }

        /// <summary>The axis-aligned extents of a box's eight corners after a transform.</summary>
        public static (XYZ min, XYZ max) TransformedExtents(BoundingBoxXYZ box, Transform transform)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        XYZ corner = transform.OfPoint(new XYZ(x, y, z));
                        minX = Math.Min(minX, corner.X);
                        minY = Math.Min(minY, corner.Y);
                        minZ = Math.Min(minZ, corner.Z);
                        maxX = Math.Max(maxX, corner.X);
                        maxY = Math.Max(maxY, corner.Y);
                        maxZ = Math.Max(maxZ, corner.Z);
                    }
                }
            }
            return (new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
        }

        /// <summary>
        /// Yields top-level solids and the solids one level inside geometry instances.
        /// GetInstanceGeometry places those solids in the element's document coordinates.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometry)
        {
            if (geometry == null)
            {
                yield break;
            }
            foreach (GeometryObject item in geometry)
            {
                if (item is Solid solid)
                {
                    yield return solid;
                }
                else if (item is GeometryInstance instance)
                {
                    foreach (Solid s in instance.GetInstanceGeometry().OfType<Solid>())
                    {
                        yield return s;
                    }
                }
            }
        }

        private static CurveLoop Profile(CurveLoop loop, XYZ axis, MemberSpec spec)
        {
            // Box draws a rectangle around the outline, and any other profile offsets the outline
            // itself.
            return spec.Profile == FireproofProfile.Box ? BoxAround(loop, axis, spec.Thickness) : OffsetOutward(loop, spec.Thickness);
        }

        private static CurveLoop OffsetOutward(CurveLoop loop, double thickness)
        {
            XYZ normal = loop.GetPlane().Normal;
            // The offset sign follows the loop's orientation about its own plane normal, so
            // clockwise and counterclockwise outlines grow the same way.
            return CurveLoop.CreateViaOffset(loop, loop.IsCounterclockwise(normal) ? thickness : -thickness, normal);
        }

        private static CurveLoop BoxAround(CurveLoop loop, XYZ axis, double thickness)
        {
            XYZ w = axis.Normalize();
            // The box is oriented along the longest straight edge of the outline,
            // projected perpendicular to the axis.
            XYZ u = null;
            double best = 0;
            foreach (Curve curve in loop)
            {
                if (curve is Line line && curve.Length > best)
                {
                    best = curve.Length;
                    u = line.Direction;
                }
            }
            if (u != null)
            {
                // The edge direction is projected onto the plane perpendicular to the axis. An
                // edge running along the axis projects to almost nothing and triggers the
                // fallback.
                u = u - w * u.DotProduct(w);
            }
            if (u == null || u.GetLength() < 1e-6)
            {
                // Without a usable edge, for example a round outline, u is taken as Z cross the
                // axis, or as X when the axis is close to vertical.
                u = Math.Abs(w.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(w) : XYZ.BasisX;
            }
            u = u.Normalize();
            // The sign is fixed by the largest component, so outlines whose longest edges run in
            // opposite directions still get the same u and v.
            if (Dominant(u) < 0)
            {
                u = -u;
            }
            XYZ v = w.CrossProduct(u).Normalize();
            // Extents are measured from the plane origin along u and v.
            XYZ origin = loop.GetPlane().Origin;

            double umin = double.MaxValue;
            double umax = double.MinValue;
            double vmin = double.MaxValue;
            double vmax = double.MinValue;
            foreach (Curve curve in loop)
            {
                // Arcs are tessellated, so curved outlines also bound the rectangle.
                foreach (XYZ p in curve.Tessellate())
                {
                    XYZ d = p - origin;
                    double a = d.DotProduct(u);
                    double b = d.DotProduct(v);
                    umin = Math.Min(umin, a);
                    umax = Math.Max(umax, a);
                    vmin = Math.Min(vmin, b);
                    vmax = Math.Max(vmax, b);
                }
            }
            // The rectangle around the member outline, grown by the coating thickness.
            umin -= thickness;
            umax += thickness;
            vmin -= thickness;
            vmax += thickness;

            // Maps box coordinates back to a 3D point on the outline's plane. For example, a 0.5
            // by 1.0 outline with a thickness of 0.05 gives a 0.6 by 1.1 rectangle.
            XYZ At(double a, double b) => origin + u * a + v * b;
            XYZ p1 = At(umin, vmin);
            XYZ p2 = At(umax, vmin);
            XYZ p3 = At(umax, vmax);
            XYZ p4 = At(umin, vmax);
            return CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1)
            });
        }

        /// <summary>
        /// Returns the component with the largest absolute value, preferring X and then Y on ties.
        /// For (-0.8, 0.6, 0) it returns -0.8, so BoxAround flips that u.
        /// </summary>
        private static double Dominant(XYZ v)
        {
            double ax = Math.Abs(v.X);
            double ay = Math.Abs(v.Y);
            double az = Math.Abs(v.Z);
            if (ax >= ay && ax >= az)
            {
                return v.X;
            }
            if (ay >= az)
            {
                return v.Y;
            }
            return v.Z;
        }

        /// <summary>
        /// Returns the direction of the longest straight edge, or null when the solid has no
        /// straight edges.
        /// </summary>
        private static XYZ LongestLineDirection(EdgeArray edges)
        {
            XYZ best = null;
            double bestLength = 0;
            foreach (Edge edge in edges)
            {
                if (edge.AsCurve() is Line line && line.Length > bestLength)
                {
                    bestLength = line.Length;
                    best = line.Direction;
                }
            }
            return best;
        }

        private static bool IsEndFace(PlanarFace face, XYZ axis)
        {
            double dot = Math.Abs(face.FaceNormal.DotProduct(axis));
            // A face is an end face when its normal is parallel to the axis within about 2.6
            // degrees, in either direction.
            return dot > 0.999 && dot < 1.001;
        }

        /// <summary>
        /// For the plain Revit workflow: the first loop of each end face is offset or boxed, moved
        /// by the link transform, and paired. A face whose profile fails is dropped, and anything
        /// other than exactly two profiles returns null, so the solid is skipped.
        /// </summary>
        private static List<(CurveLoop lower, CurveLoop upper)> CrossSectionsFromEndFaces(FaceArray faces, XYZ axis, MemberSpec spec, Transform link)
        {
            var profiles = new List<CurveLoop>();
            foreach (Face face in faces)
            {
                if (face is PlanarFace planar && IsEndFace(planar, axis))
                {
                    CurveLoop loop = face.GetEdgesAsCurveLoops()[0];
                    if (loop.HasPlane())
                    {
                        try
                        {
                            CurveLoop offset = Profile(loop, axis, spec);
                            offset.Transform(link);
                            profiles.Add(offset);
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("End face profile failed: " + ex.Message);
                        }
                    }
                }
            }
            if (profiles.Count != 2)
            {
                return null;
            }
            return new List<(CurveLoop, CurveLoop)> { (profiles[0], profiles[1]) };
        }

        /// <summary>
        /// For the IFC workflow. Two end faces make one pair, as in the plain workflow. Otherwise,
        /// or when that pair fails, the farthest pair of end-face origins sets the member span, and
        /// each end face in the near half is copied across the span to form its own pair.
        /// </summary>
        private static List<(CurveLoop lower, CurveLoop upper)> CrossSectionsFromFacePairs(FaceArray faces, XYZ axis, MemberSpec spec, Transform link)
        {
            var loops = new List<CurveLoop>();
            var origins = new List<XYZ>();
            var sections = new List<(CurveLoop, CurveLoop)>();
            foreach (Face face in faces)
            {
                if (face is PlanarFace planar && IsEndFace(planar, axis))
                {
                    CurveLoop loop = face.GetEdgesAsCurveLoops()[0];
                    if (loop.HasPlane())
                    {
                        loops.Add(loop);
                        origins.Add(planar.Origin);
                    }
                }
            }
            // the ordinary case: one solid, one outline pair
            if (loops.Count == 2)
            {
                try
                {
                    CurveLoop first = Profile(loops[0], axis, spec);
                    CurveLoop second = Profile(loops[1], axis, spec);
                    first.Transform(link);
                    second.Transform(link);
                    sections.Add((first, second));
                    return sections;
                }
                catch (Exception ex)
                {
                    // On failure, the same two faces go on to the mirrored layout below.
                    Log.Debug("Face pair profile failed, trying the mirrored layout: " + ex.Message);
                }
            }
            int count = origins.Count;
            XYZ start = XYZ.Zero;
            XYZ end = XYZ.Zero;
            double span = 0;
            // Finds the two end-face origins farthest apart. With fewer than two faces the span
            // stays zero.
            for (int i = 0; i < count - 1; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    double d = (origins[i] - origins[j]).GetLength();
                    if (d > span)
                    {
                        start = origins[i];
                        end = origins[j];
                        span = d;
                    }
                }
            }
            if (span <= 0)
            {
                return sections;
            }
            XYZ up = axis;
            double s = up.DotProduct(end - start);
            // When the axis is perpendicular to start-to-end, s is zero, 0/0 gives NaN, and no
            // sections are returned.
            double sign = s / Math.Abs(s);
            double vertical = Math.Abs(up.DotProduct(XYZ.BasisZ));
            // For a vertical axis, the copy direction becomes the start-to-end direction itself,
            // so the sign is no longer needed.
            if (vertical < 1.000001 && vertical > 0.999999)
            {
                up = (end - start).Normalize();
                sign = 1;
            }
            if (double.IsNaN(sign))
            {
                return sections;
            }
            for (int i = 0; i < count; i++)
            {
                // Faces in the far half are skipped because their partners come from copying the
                // near-half faces.
                if ((origins[i] - start).GetLength() >= 0.5 * span)
                {
                    continue;
                }
                try
                {
                    XYZ delta = new XYZ(origins[i].X - start.X, origins[i].Y - start.Y, 0);
                    // The horizontal offset d from the start sets the copy distance span minus 2d.
                    // With a span of 10 and d of 1, the copy moves 8 along the axis, ending 1
                    // short of the far end.
                    Transform toOther = Transform.CreateTranslation(sign * up * (span - 2 * delta.GetLength()));
                    CurveLoop a = Profile(loops[i], axis, spec);
                    CurveLoop b = CurveLoop.CreateViaCopy(a);
                    // The translation is applied in source coordinates, before both loops go
                    // through the link transform.
                    b.Transform(toOther);
                    a.Transform(link);
                    b.Transform(link);
                    sections.Add((a, b));
                }
                catch (Exception ex)
                {
                    Log.Debug("Mirrored face profile failed: " + ex.Message);
                }
            }
            return sections;
        }

        /// <summary>
        /// One member's accepted coating solids in host coordinates, with their area and net
        /// volume.
        /// </summary>
        private sealed class BuiltMember
        {
            public List<Solid> Solids { get; } = new List<Solid>();
            public double Area { get; set; }
            public double Volume { get; set; }
        }

        /// <summary>Decides from its material names whether an element is steel, reading each material once.</summary>
        private sealed class SteelMaterialMatcher
        {
            // Material name fragments that mark steel.
            private static readonly string[] Grades =
            {
                "STEEL", "Steel", "ASTM", "A500", "A36", "A53", "A992", "A913",
            };

            /// <summary>
            /// A blank keyword becomes null, so only the built-in fragments are matched.
            /// </summary>
            private readonly string _keyword;
            /// <summary>
            /// Keyed by document title and material id, because the same id can name different
            /// materials in the host and in each link.
            /// </summary>
            private readonly Dictionary<string, bool> _cache = new Dictionary<string, bool>();

            public SteelMaterialMatcher(string keyword)
            {
                _keyword = string.IsNullOrWhiteSpace(keyword) ? null : keyword.Trim();
            }

            public bool IsSteel(Element element)
            {
                Document doc = element.Document;
                // Paint materials are excluded. An element with no materials is not steel.
                foreach (ElementId materialId in element.GetMaterialIds(false))
                {
                    string key = doc.Title + "|" + materialId.Value;
                    bool steel;
                    if (!_cache.TryGetValue(key, out steel))
                    {
                        string name = doc.GetElement(materialId)?.Name ?? string.Empty;
                        // A material is steel when its name contains one of the grades
                        // or the user's keyword.
                        steel = Grades.Any(name.Contains) || (_keyword != null && name.Contains(_keyword));
                        _cache[key] = steel;
                    }
                    if (steel)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes only warnings and leaves errors to Revit's default handling, so no warning
        /// dialog opens during a transaction that uses it.
        /// </summary>
        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(message);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
