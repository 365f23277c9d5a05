/*
 * Rearranges the viewports of one generated elevation set across sheets and tags those sheets with
 * extensible-storage ownership data. Reflow checks that every current view is owned and stored for
 * the room and set, that no generated view is placed twice, and that each candidate sheet passes
 * the reflow policy. It then works inside a SubTransaction. It places unplaced views, measures
 * every viewport, and packs them page by page onto existing sheets, creating new ones when needed.
 * Moved viewports are deleted and recreated before the result is verified and every sheet is
 * tagged. A failure other than a regeneration failure rolls everything back and is reported
 * through the warning callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace InteriorElevationGenerator
{
    internal static class GeneratedSheetLayout
    {
        /// <summary>
        /// ReadOwnership and MarkSheet both find the schema through this GUID, so changing it makes
        /// existing sheet tags unreadable to ReadOwnership.
        /// </summary>
        private static readonly Guid SheetSchemaGuid =
            new Guid("35290A35-588C-4F30-930B-99764C95AD5B");

        /// <summary>
        /// Stores room, link and set ids and the creation ticks on the sheet, replacing any entity
        /// of this schema already there. It needs an open transaction. Reflow calls it for every
        /// sheet it touched, including ones that end up with no pages.
        /// </summary>
        public static void MarkSheet(ViewSheet sheet, string roomUniqueId,
                                     string linkUniqueId, string setId,
                                     long createdTicks)
        {
            // The schema is built the first time it is needed in a session and reused through
            // Lookup after that.
            var schema = Schema.Lookup(SheetSchemaGuid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(SheetSchemaGuid);
                builder.SetSchemaName("SELTELOR_InteriorElevationSheet");
                builder.SetVendorId("SELTELOR");
                builder.SetReadAccessLevel(AccessLevel.Public);
                // Read access is public and write access is limited to the vendor id, so other
                // add-ins can read the tag but only this vendor can write it.
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                builder.AddSimpleField("RoomUniqueId", typeof(string));
                builder.AddSimpleField("LinkUniqueId", typeof(string));
                builder.AddSimpleField("SetId", typeof(string));
                builder.AddSimpleField("SetCreatedUtcTicks", typeof(long));
                schema = builder.Finish();
            }

            var entity = new Entity(schema);
            // Null ids are stored as empty strings; Matches treats a null and an empty link or set
            // as equal.
            entity.Set("RoomUniqueId", roomUniqueId ?? string.Empty);
            entity.Set("LinkUniqueId", linkUniqueId ?? string.Empty);
            entity.Set("SetId", setId ?? string.Empty);
            entity.Set("SetCreatedUtcTicks", createdTicks);
            sheet.SetEntity(entity);
        }

        /// <summary>
        /// Returns a result whose Applied flag stays false whenever positions are preserved.
        /// currentViews and letters are parallel lists. createSheet receives the ordinal of the
        /// sheet to make. Refusals are reported through warning instead of thrown, except for
        /// argument, transaction and regeneration errors.
        /// </summary>
        public static GeneratedSheetLayoutResult Reflow(
            Document doc, GeneratorOptions opts,
            IList<View> currentViews, IList<string> letters,
            ISet<ElementId> ownedViewIds,
            string roomUniqueId, string linkUniqueId, string setId,
            long createdTicks,
            Func<int, ViewSheet> createSheet, Action<string> warning)
        {
            var result = new GeneratedSheetLayoutResult();
            // Nothing is done when sheet creation or reflow is switched off or there are no views;
            // the empty result reports no change.
            if (!opts.CreateSheets || !opts.ReflowGeneratedSheets ||
                currentViews.Count == 0)
                return result;
            // letters[i] is the detail number for currentViews[i]; the placement loop looks it up
            // by the view's index.
            if (currentViews.Count != letters.Count)
                throw new ArgumentException(
                    "Every current view needs its corresponding elevation letter.");
            // A SubTransaction can only start inside an open transaction, so the check is made
            // before any work.
            if (!doc.IsModifiable)
                throw new InvalidOperationException(
                    "Sheet rearrangement requires an open room transaction.");

            string roomKey = ViewRecord.RoomKeyOf(linkUniqueId, roomUniqueId);
            var stored = ElevationStorage.ReadAll(doc);
            // Only stored records of this room whose set id matches are tracked; a null and an
            // empty set id count as the same set.
            var tracked = stored.TryGetValue(roomKey, out var storedRecords)
                ? storedRecords.Where(r => string.Equals(r.SetId ?? string.Empty,
                                                        setId ?? string.Empty,
                                                        StringComparison.Ordinal)).ToList()
                : new List<ViewRecord>();
            var trackedIds = new HashSet<ElementId>(tracked.Select(r => r.View.Id));
            // Each current view must be valid, owned by the generator and recorded for this set;
            // otherwise nothing is moved.
            if (currentViews.Any(v => v == null || !v.IsValidObject ||
                    !ownedViewIds.Contains(v.Id) || !trackedIds.Contains(v.Id)))
            {
                warning?.Invoke("Sheet positions preserved: the generated view set could not be verified.");
                return result;
            }

            // All viewports in the document are read once and reused for both the generator filter
            // and the per-sheet checks.
            List<Viewport> viewports;
            using (var viewportCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport)))
            {
                viewports = viewportCollector.Cast<Viewport>().ToList();
            }
            var generator = viewports
                .Where(vp => ownedViewIds.Contains(vp.ViewId)).ToList();
            // Packing assumes one viewport per view, so a view placed more than once stops the
            // reflow.
            if (generator.GroupBy(vp => vp.ViewId).Any(g => g.Count() > 1))
            {
                warning?.Invoke("Sheet positions preserved: a generated view has multiple sheet placements.");
                return result;
            }

            // Candidates are sheets holding any generated viewport plus sheets tagged for this
            // room and set, even if they are now empty.
            var candidateSheetIds = new HashSet<ElementId>(generator.Select(vp => vp.SheetId));
            using (var sheetCollector = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            foreach (var existing in sheetCollector.Cast<ViewSheet>())
            {
                if (Matches(ReadOwnership(existing), roomUniqueId, linkUniqueId, setId))
                    candidateSheetIds.Add(existing.Id);
            }

            // Sheets are ordered by number, ignoring case; the first one receives newly placed
            // views, and packing fills sheets in this order.
            var oldSheets = candidateSheetIds.Select(id => doc.GetElement(id))
                .OfType<ViewSheet>().OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Every sheet is checked before anything changes, so one refusal leaves all sheets
            // untouched.
            foreach (var sheet in oldSheets)
            {
                var ownership = ReadOwnership(sheet);
                // An untagged sheet is allowed, but a tag for another room, link or set stops the
                // reflow.
                if (ownership != null && !Matches(ownership, roomUniqueId, linkUniqueId, setId))
                {
                    warning?.Invoke($"Sheet positions preserved: sheet '{sheet.SheetNumber}' belongs to another generated set.");
                    return result;
                }
                var sheetViewports = viewports.Where(vp => vp.SheetId == sheet.Id).ToList();
                // A sheet counts as verified only when every viewport on it belongs to a tracked
                // view of this set.
                bool locationVerified = sheetViewports
                    .All(vp => ownedViewIds.Contains(vp.ViewId) && trackedIds.Contains(vp.ViewId));
                bool hasOtherContent = HasProtectedSheetContent(doc, sheet);
                string refusal;
                if (!GeneratedSheetReflowPolicy.CanReflow(locationVerified, hasOtherContent,
                        sheetViewports.Any(vp => vp.Pinned), out refusal))
                {
                    warning?.Invoke($"Sheet positions preserved: sheet '{sheet.SheetNumber}' {refusal}.");
                    return result;
                }
            }

            // The SubTransaction lets every placement, deletion and sheet creation below be undone
            // as one unit within the caller's transaction.
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    var createdSheetIds = new List<ElementId>();
                    // With no existing sheet there is nowhere to place new views, so sheet 0 is
                    // created and recorded as new.
                    if (oldSheets.Count == 0)
                    {
                        var first = createSheet(0);
                        oldSheets.Add(first);
                        createdSheetIds.Add(first.Id);
                    }
                    // Keys cannot repeat here, because views with several placements were rejected
                    // above.
                    var placements = generator.ToDictionary(vp => vp.ViewId);
                    var orderedViews = currentViews.ToList();
                    // Current views keep the caller's order. Other tracked views of this set that
                    // already have a viewport follow, sorted by letter, so their sheets are
                    // repacked too.
                    orderedViews.AddRange(tracked
                        .Where(r => !orderedViews.Any(v => v.Id == r.View.Id) &&
                                    placements.ContainsKey(r.View.Id))
                        .OrderBy(r => r.Letter, StringComparer.Ordinal)
                        .Select(r => r.View));
                    // Unplaced views get a temporary viewport at the origin of the first sheet so
                    // they can be measured. Only current views reach Create, because appended
                    // tracked views all have placements.
                    foreach (View view in orderedViews)
                    {
                        if (placements.ContainsKey(view.Id))
                            continue;
                        if (!Viewport.CanAddViewToSheet(doc, oldSheets[0].Id, view.Id))
                            throw new InvalidOperationException(
                                $"'{view.Name}' cannot be placed on a generated sheet.");
                        var viewport = Viewport.Create(doc, oldSheets[0].Id,
                            view.Id, XYZ.Zero);
                        int oldIndex = currentViews.IndexOf(view);
                        if (oldIndex >= 0 && !string.IsNullOrEmpty(letters[oldIndex]))
                            SetDetailNumber(viewport, letters[oldIndex]);
                        placements.Add(view.Id, viewport);
                    }
                    // Regeneration gives the new viewports valid box and label outlines before
                    // Capture reads them.
                    doc.Regenerate();

                    // Index i in states, widths, heights, labels and PackedItem.Index always
                    // refers to orderedViews[i].
                    var states = orderedViews.Select(v => Capture(placements[v.Id])).ToList();
                    var widths = states.Select(s => s.Width).ToList();
                    var heights = states.Select(s => s.Height).ToList();
                    var labels = states.Select(s => s.DetailNumber).ToList();
                    var pages = new List<Page>();
                    var remainingSheets = oldSheets.ToList();
                    // start is the first view not yet on a page. Each pass offers the remaining
                    // sheets in order and takes the first that accepts at least one view. The
                    // sheet is removed so it gets one page at most. For example, if sheet A takes
                    // three of five views, start moves from 0 to 3 and the next pass tries the
                    // sheets after A.
                    int start = 0;
                    while (start < states.Count)
                    {
                        Page page = null;
                        for (int i = 0; i < remainingSheets.Count; i++)
                        {
                            var area = UsableArea(doc, remainingSheets[i], opts);
                            var items = GeneratedSheetReflowPolicy.TakePage(widths, heights, labels, start,
                                area, Math.Max(0, opts.SheetMarginFeet),
                                opts.SheetLayout == SheetLayoutMode.SheetPerView);
                            if (items.Count == 0)
                                continue;
                            page = new Page
                            {
                                Sheet = remainingSheets[i],
                                Area = area,
                                Items = items
                            };
                            remainingSheets.RemoveAt(i);
                            break;
                        }
                        // No remaining sheet accepts the view at start. If a sheet made in this
                        // run is still unused, it has already refused the view, so the view is
                        // reported as not fitting instead of creating more sheets.
                        if (page == null)
                        {
                            if (remainingSheets.Any(s => createdSheetIds.Contains(s.Id)))
                                throw new InvalidOperationException(
                                    $"'{orderedViews[start].Name}' does not fit the selected title block at its current scale.");
                            // The ordinal is the count of sheets so far. The new sheet is
                            // regenerated so its title block can be measured.
                            var ordinal = oldSheets.Count;
                            var extra = createSheet(ordinal);
                            oldSheets.Add(extra);
                            createdSheetIds.Add(extra.Id);
                            doc.Regenerate();
                            var area = UsableArea(doc, extra, opts);
                            var items = GeneratedSheetReflowPolicy.TakePage(widths, heights, labels, start,
                                area, Math.Max(0, opts.SheetMarginFeet),
                                opts.SheetLayout == SheetLayoutMode.SheetPerView);
                            // A fresh sheet that cannot take even one view means that view is
                            // larger than the usable area at its scale.
                            if (items.Count == 0)
                                throw new InvalidOperationException(
                                    $"'{orderedViews[start].Name}' does not fit the selected title block at its current scale.");
                            page = new Page
                            {
                                Sheet = extra,
                                Area = area,
                                Items = items
                            };
                        }
                        pages.Add(page);
                        // TakePage returned at least one item, so start always advances and the
                        // loop ends.
                        start += page.Items.Count;
                    }

                    // Maps each state index to its target sheet. A duplicate index makes
                    // ToDictionary throw, and a missing one makes the lookup below throw; both end
                    // in rollback.
                    var assigned = pages
                        .SelectMany(p => p.Items.Select(i => new { i.Index, p.Sheet }))
                        .ToDictionary(p => p.Index, p => p.Sheet);
                    // Moving a viewport to another sheet means deleting and recreating it, so
                    // every viewport that must move is checked for dependents before any deletion.
                    for (int i = 0; i < states.Count; i++)
                        if (states[i].SheetId != assigned[i].Id &&
                            states[i].Viewport.GetDependentElements(null)
                                .Any(id => id != states[i].Viewport.Id))
                            throw new InvalidOperationException(
                                $"The viewport for '{orderedViews[i].Name}' has dependent elements; its placement was preserved.");
                    for (int i = 0; i < states.Count; i++)
                    {
                        var state = states[i];
                        if (state.SheetId == assigned[i].Id)
                            continue;
                        var viewportId = state.Viewport.Id;
                        // Delete returns every removed id; any id besides the viewport means a
                        // dependent went with it, and the throw rolls that back.
                        var deleted = doc.Delete(viewportId);
                        if (deleted.Any(id => id != viewportId))
                            throw new InvalidOperationException(
                                "Moving a viewport would also delete a dependent element.");
                        // A null viewport marks the state for recreation on its new sheet.
                        state.Viewport = null;
                    }
                    foreach (var page in pages)
                    {
                        foreach (var item in page.Items)
                        {
                            var state = states[item.Index];
                            if (state.Viewport == null)
                            {
                                // Recreated viewports get back their type, rotation, label and
                                // detail number through RestoreStyle.
                                state.Viewport = Viewport.Create(doc,
                                    page.Sheet.Id, state.ViewId, XYZ.Zero);
                                RestoreStyle(doc, state);
                            }
                            // Packing centres the combined box-and-label rectangle, but
                            // SetBoxCenter places the box alone, so BoxOffset is added. If the box
                            // centre is 0.1 ft right of the combined centre, the box goes to
                            // CenterX + 0.1.
                            state.Viewport.SetBoxCenter(new XYZ(item.CenterX,
                                item.CenterY, 0) + state.BoxOffset);
                        }
                    }
                    // Regenerating refreshes the outlines so VerifyPage measures final positions
                    // rather than values from before the move.
                    doc.Regenerate();
                    foreach (var page in pages)
                        VerifyPage(page, states);
                    // Every candidate and created sheet is tagged, so later runs find it even if
                    // it now has no viewports.
                    foreach (var sheet in oldSheets)
                        MarkSheet(sheet, roomUniqueId, linkUniqueId, setId, createdTicks);
                    if (sub.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "Revit did not commit the sheet rearrangement.");
                    result.Applied = true;
                    // SheetsUpdated counts pages on sheets that existed before; new sheets are
                    // reported only through NewSheetIds.
                    result.SheetsUpdated = pages.Count(p => !createdSheetIds.Contains(p.Sheet.Id));
                    result.NewSheetIds.AddRange(createdSheetIds);
                    return result;
                }
                catch (RegenerationFailedException)
                {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    throw;
                }
                catch (Exception ex)
                {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    warning?.Invoke("Sheet positions preserved: " + ex.Message);
                    return result;
                }
            }
        }

        /// <summary>
        /// A title block is a family instance in the title block category.
        /// </summary>
        private static bool IsTitleBlock(Element element) =>
            element is FamilyInstance && element.Category?.Id.Value == (long)BuiltInCategory.OST_TitleBlocks;

        /// <summary>
        /// Returns true when the sheet owns anything besides viewports, title blocks and the parts
        /// Revit adds for the sheet and its title block revision schedule. The result is passed to
        /// the reflow policy.
        /// </summary>
        internal static bool HasProtectedSheetContent(Document doc, ViewSheet sheet)
        {
            List<Element> owned;
            using (var collector = new FilteredElementCollector(doc).OwnedByView(sheet.Id).WhereElementIsNotElementType())
                owned = collector.ToElements().ToList();
            var intrinsic = new HashSet<ElementId>();
            // The sheet's own sketch plane and any owned sketch plane with no other dependents
            // count as part of the sheet itself.
            if (sheet.SketchPlane != null) intrinsic.Add(sheet.SketchPlane.Id);
            foreach (var plane in owned.OfType<SketchPlane>())
                if (plane.GetDependentElements(null).All(id => id == plane.Id)) intrinsic.Add(plane.Id);

            foreach (var titleBlock in owned.Where(IsTitleBlock))
            {
                var dependents = new HashSet<ElementId>(titleBlock.GetDependentElements(null));
                // Title block revision schedules owned by this sheet count as part of the title
                // block.
                foreach (var schedule in dependents.Select(doc.GetElement).OfType<ViewSchedule>()
                    .Where(s => s.IsTitleblockRevisionSchedule && s.OwnerViewId == sheet.Id))
                {
                    intrinsic.Add(schedule.Id);
                    // Only elements that depend on both the title block and the schedule and are
                    // owned by this sheet are considered.
                    foreach (var id in schedule.GetDependentElements(null).Where(dependents.Contains))
                    {
                        var dependent = doc.GetElement(id);
                        if (dependent == null || dependent.OwnerViewId != sheet.Id)
                            continue;
                        // The exact type check matches only plain Element instances, not
                        // subclasses; these, graphics styles, viewports and drawn revision
                        // schedule instances are treated as parts of the revision schedule.
                        bool isRevisionSection = dependent.GetType() == typeof(Element) ||
                                                 dependent is GraphicsStyle || dependent is Viewport ||
                                                 (dependent is ScheduleSheetInstance drawn &&
                                                  drawn.IsTitleblockRevisionSchedule);
                        if (isRevisionSection)
                            intrinsic.Add(id);
                    }
                }
            }
            return owned.Any(element => !(element is Viewport) && !IsTitleBlock(element) && !intrinsic.Contains(element.Id));
        }

        /// <summary>
        /// Holds the ids read from a sheet's ownership entity.
        /// </summary>
        private sealed class Ownership
        {
            public string Room;
            public string Link;
            public string Set;
        }

        /// <summary>
        /// Returns null when the schema is not loaded or the sheet has no valid entity. Any read
        /// error other than a regeneration failure yields all-empty ids. Such a sheet counts as
        /// tagged and blocks the reflow unless the room, link and set are all empty too.
        /// </summary>
        private static Ownership ReadOwnership(ViewSheet sheet)
        {
            var schema = Schema.Lookup(SheetSchemaGuid);
            if (schema == null) return null;
            try
            {
                var entity = sheet.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                return new Ownership
                {
                    Room = entity.Get<string>("RoomUniqueId"),
                    Link = entity.Get<string>("LinkUniqueId"),
                    Set = entity.Get<string>("SetId")
                };
            }
            catch (RegenerationFailedException)
            {
                throw;
            }
            catch (Exception)
            {
                return new Ownership { Room = string.Empty, Link = string.Empty, Set = string.Empty };
            }
        }

        /// <summary>
        /// Room ids are compared exactly, so a null room never equals an empty stored one. Link and
        /// set ids treat null as empty.
        /// </summary>
        private static bool Matches(Ownership ownership, string room, string link, string set)
        {
            if (ownership == null ||
                !string.Equals(ownership.Room, room, StringComparison.Ordinal))
                return false;
            return string.Equals(ownership.Link ?? string.Empty, link ?? string.Empty,
                                 StringComparison.Ordinal) &&
                   string.Equals(ownership.Set ?? string.Empty, set ?? string.Empty,
                                 StringComparison.Ordinal);
        }

        /// <summary>
        /// Snapshot of one viewport taken after placement. Viewport is cleared when deleted and
        /// replaced when recreated or retyped. Width and Height cover the box plus label.
        /// </summary>
        private sealed class ViewportState
        {
            public Viewport Viewport;
            public ElementId ViewId;
            public ElementId SheetId;
            public ElementId TypeId;
            public ViewportRotation Rotation;
            public XYZ LabelOffset;
            public double LabelLineLength;
            public string DetailNumber;
            public double Width;
            public double Height;
            public XYZ BoxOffset;
        }

        /// <summary>
        /// One sheet with the items packed onto it and the usable area VerifyPage checks them
        /// against.
        /// </summary>
        private sealed class Page
        {
            public ViewSheet Sheet;
            public SheetRect Area;
            public List<PackedItem> Items;
        }

        /// <summary>
        /// BoxOffset is the box centre minus the combined bounds centre, with Z dropped. A box from
        /// 0 to 1 in X with a label reaching -0.2 has combined centre 0.4 and box centre 0.5,
        /// giving an offset of 0.1.
        /// </summary>
        private static ViewportState Capture(Viewport viewport)
        {
            var bounds = Bounds(viewport);
            var center = viewport.GetBoxCenter();
            return new ViewportState
            {
                Viewport = viewport,
                ViewId = viewport.ViewId,
                SheetId = viewport.SheetId,
                TypeId = viewport.GetTypeId(),
                Rotation = viewport.Rotation,
                LabelOffset = viewport.LabelOffset,
                LabelLineLength = viewport.LabelLineLength,
                DetailNumber = viewport.get_Parameter(
                    BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString(),
                Width = bounds.Width,
                Height = bounds.Height,
                BoxOffset = new XYZ(center.X - bounds.CenterX, center.Y - bounds.CenterY, 0)
            };
        }

        /// <summary>
        /// Reapplies the captured type, rotation, label offset, label line length and detail number
        /// to a recreated viewport.
        /// </summary>
        private static void RestoreStyle(Document doc, ViewportState state)
        {
            var viewport = state.Viewport;
            if (viewport.GetTypeId() != state.TypeId)
            {
                var changed = viewport.ChangeTypeId(state.TypeId);
                // When ChangeTypeId returns a valid id, the state is pointed at that element so
                // later calls use the retyped viewport.
                if (changed != ElementId.InvalidElementId)
                    state.Viewport = viewport = (Viewport)doc.GetElement(changed);
            }
            viewport.Rotation = state.Rotation;
            viewport.LabelOffset = state.LabelOffset;
            viewport.LabelLineLength = state.LabelLineLength;
            if (!string.IsNullOrEmpty(state.DetailNumber))
                SetDetailNumber(viewport, state.DetailNumber);
        }

        /// <summary>
        /// Writes the detail number only when it differs. A read-only or missing parameter, or a
        /// rejected Set, throws so the reflow rolls back.
        /// </summary>
        internal static void SetDetailNumber(Viewport viewport, string number)
        {
            var parameter = viewport.get_Parameter(
                BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
            if (parameter == null || parameter.IsReadOnly)
                throw new InvalidOperationException(
                    "A viewport detail number cannot be preserved.");
            if (!string.Equals(parameter.AsString(), number, StringComparison.Ordinal))
                if (!parameter.Set(number))
                    throw new InvalidOperationException(
                        "A viewport detail number conflicts with another viewport.");
        }

        /// <summary>
        /// Returns the union of the box outline and label outline. If reading the label outline
        /// raises any Revit application error other than a regeneration failure, the box alone is
        /// used.
        /// </summary>
        internal static SheetRect Bounds(Viewport viewport)
        {
            var box = viewport.GetBoxOutline();
            double minX = box.MinimumPoint.X, minY = box.MinimumPoint.Y;
            double maxX = box.MaximumPoint.X, maxY = box.MaximumPoint.Y;
            try
            {
                var labelOutline = viewport.GetLabelOutline();
                minX = Math.Min(minX, labelOutline.MinimumPoint.X);
                minY = Math.Min(minY, labelOutline.MinimumPoint.Y);
                maxX = Math.Max(maxX, labelOutline.MaximumPoint.X);
                maxY = Math.Max(maxY, labelOutline.MaximumPoint.Y);
            }
            catch (RegenerationFailedException)
            {
                throw;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
            return new SheetRect(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Measures the title block, or the sheet outline when there is none, and trims the margin
        /// from every side plus the title strip from the right. With raw bounds 0..3 by 0..2,
        /// margin 0.1 and strip 0.5, the result is 0.1..2.4 by 0.1..1.9. Negative options count as
        /// zero.
        /// </summary>
        internal static SheetRect UsableArea(Document doc, ViewSheet sheet,
                                            GeneratorOptions opts)
        {
            var titleBlocks = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().ToElements().ToList();
            if (titleBlocks.Count > 1)
                throw new InvalidOperationException(
                    $"Sheet '{sheet.SheetNumber}' has multiple title blocks; choose its usable border manually.");
            BoundingBoxXYZ box = titleBlocks.FirstOrDefault()?.get_BoundingBox(sheet);
            SheetRect raw;
            if (box != null)
            {
                // The bounding box is given in its own transform, so all eight corners are
                // transformed and their extents taken.
                var points = new[] { box.Min.X, box.Max.X }
                    .SelectMany(x => new[] { box.Min.Y, box.Max.Y },
                                (x, y) => new { x, y })
                    .SelectMany(a => new[] { box.Min.Z, box.Max.Z },
                                (a, z) => box.Transform.OfPoint(new XYZ(a.x, a.y, z))).ToList();
                raw = new SheetRect(points.Min(p => p.X), points.Min(p => p.Y),
                    points.Max(p => p.X), points.Max(p => p.Y));
            }
            else
            {
                var outline = sheet.Outline;
                if (outline == null)
                    throw new InvalidOperationException(
                        $"Sheet '{sheet.SheetNumber}' has no measurable border.");
                raw = new SheetRect(outline.Min.U, outline.Min.V,
                                    outline.Max.U, outline.Max.V);
            }
            double margin = Math.Max(0, opts.SheetMarginFeet);
            return new SheetRect(raw.MinX + margin, raw.MinY + margin,
                raw.MaxX - Math.Max(0, opts.TitleStripFeet) - margin,
                raw.MaxY - margin);
        }

        /// <summary>
        /// Re-measures each placed viewport with its label and throws if one leaves the usable area
        /// or overlaps another. The tolerance is 1e-6 ft, so edges that only touch pass.
        /// </summary>
        private static void VerifyPage(Page page, IList<ViewportState> states)
        {
            var bounds = page.Items.Select(i => Bounds(states[i.Index].Viewport)).ToList();
            const double tolerance = 1e-6;
            for (int i = 0; i < bounds.Count; i++)
            {
                var r = bounds[i];
                if (r.MinX < page.Area.MinX - tolerance ||
                    r.MinY < page.Area.MinY - tolerance ||
                    r.MaxX > page.Area.MaxX + tolerance ||
                    r.MaxY > page.Area.MaxY + tolerance)
                    throw new InvalidOperationException(
                        "The final viewport/label bounds do not fit sheet '" + page.Sheet.SheetNumber + "'.");
                // Each item is compared only with earlier ones, so every pair is checked once.
                for (int j = 0; j < i; j++)
                    if (r.MinX < bounds[j].MaxX - tolerance &&
                        r.MaxX > bounds[j].MinX + tolerance &&
                        r.MinY < bounds[j].MaxY - tolerance &&
                        r.MaxY > bounds[j].MinY + tolerance)
                        throw new InvalidOperationException(
                            "The final viewport/label bounds overlap on sheet '" + page.Sheet.SheetNumber + "'.");
            }
        }
    }
}
