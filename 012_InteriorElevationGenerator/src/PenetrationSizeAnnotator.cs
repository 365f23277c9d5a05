/*
 * Maintains supplementary size text notes placed beside native opening tags in an elevation view,
 * one per tracked penetration. Annotate collects the view's tags by source key through Tags, and
 * the view's notes that carry this schema's entity by their OpeningKey. It then handles each case:
 * orphaned notes are marked unavailable, notes beside tags that already show size are deleted, and
 * the rest are created, given new text or moved with the tag. Edits run in SubTransactions, which
 * need an enclosing Revit transaction. A note is only rewritten while it is unpinned and its text
 * still matches the LastText stored on it, so hand edits survive.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using InteriorElevationGenerator.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace InteriorElevationGenerator;

/// <summary>
/// Counts notes newly created and notes whose text, position or unavailable marker was committed.
/// Skipped, preserved and rolled-back items count in neither.
/// </summary>
internal sealed class PenetrationSizeResult
{
    public int Created { get; set; }
    public int Updated { get; set; }
}

internal sealed class PenetrationSizeAnnotator
{
    /// <summary>
    /// Identifies the extensible-storage schema that links a size note to its opening. GetSchema
    /// creates the schema on first use when Schema.Lookup finds none.
    /// </summary>
    private static readonly Guid SchemaId = new("b22186b8-f199-4d7b-bcca-ed45b1b45e4e");
    private readonly Document _doc;

    public PenetrationSizeAnnotator(Document doc)
    {
        _doc = doc;
    }

    public PenetrationSizeResult Annotate(
        View view, List<WallContent> content, Action<string> warning)
    {
        var result = new PenetrationSizeResult();
        var penetrations = content.Where(c => c.IsPenetration).ToList();
        var tags = Tags(view);
        var schema = GetSchema();
        // Notes are grouped by OpeningKey so that duplicates for one opening can be detected and
        // left alone below.
        var existing = new Dictionary<string, List<TextNote>>(StringComparer.Ordinal);
        using (var collector = new FilteredElementCollector(_doc)
            .OwnedByView(view.Id).OfClass(typeof(TextNote)))
        {
            foreach (var note in collector.Cast<TextNote>())
            {
                var entity = note.GetEntity(schema);
                // Notes without this schema's entity are ordinary text and are never touched.
                if (!entity.IsValid()) continue;
                var key = entity.Get<string>("OpeningKey");
                if (string.IsNullOrEmpty(key)) continue;
                if (!existing.TryGetValue(key, out var notes))
                    existing[key] = notes = new List<TextNote>();
                notes.Add(note);
            }
        }
        // Built with the same Key format as the stored OpeningKey: the host or link UniqueId, then
        // the element UniqueId.
        var currentKeys = new HashSet<string>(penetrations.Select(Key), StringComparer.Ordinal);
        // Notes whose key matches no current opening are marked rather than deleted, so their
        // placement stays visible for review.
        foreach (var pair in existing.Where(pair => !currentKeys.Contains(pair.Key)))
        {
            var message = "Opening size label no longer belongs to a tracked opening on this wall. " +
                          $"View '{view.Name}'.";
            warning?.Invoke(message);
            Log.Info(message);
            foreach (var note in pair.Value)
                if (MarkUnavailable(note, schema, "OPENING UNAVAILABLE", warning)) result.Updated++;
        }
        foreach (var item in penetrations)
        {
            // Logs and forwards one message prefixed with the penetration id, falling back to the
            // element id when PenetrationId is null.
            void Flag(string text)
            {
                string message = $"EZ penetration {item.PenetrationId ?? item.Element.Id.ToString()}: " +
                                 $"{text} View '{view.Name}'.";
                Log.Info(message);
                warning?.Invoke(message);
            }

            var key = Key(item);
            existing.TryGetValue(key, out var notesForOpening);
            // When one opening has more than one note, all of them are left as they are, since it
            // is unclear which one to keep.
            if (notesForOpening?.Count > 1) { Flag("multiple owned size labels found; preserved for review."); continue; }
            // Without a tag there is no anchor, so an existing single note is switched to TAG
            // UNAVAILABLE instead of being moved or sized; its warnings go through Flag.
            if (!tags.TryGetValue(key, out var tag)) {
                Flag("opening size needs a compatible native tag in this elevation.");
                if (notesForOpening?.Count == 1 && MarkUnavailable(notesForOpening[0], schema, "TAG UNAVAILABLE", Flag))
                    result.Updated++;
                continue;
            }
            var note = notesForOpening != null ? notesForOpening.FirstOrDefault() : null;
            // Tags of this particular tag family already display the size, so a supplementary note
            // is redundant and is deleted unless it is pinned or edited.
            if (_doc.GetElement(tag.GetTypeId()) is FamilySymbol tagSymbol &&
                tagSymbol.FamilyName == "EZ_VDC_Penetration_Tag")
            {
                if (note != null)
                {
                    var style = note.GetEntity(schema);
                    if (note.Pinned || !PenetrationSizeLabelPolicy.CanRefresh(note.Text, style.Get<string>("LastText")))
                    {
                        Flag("the native EZ VDC tag includes size; manually edited/pinned supplementary text was preserved.");
                        continue;
                    }
                    using var noteDelete = new SubTransaction(_doc);
                    noteDelete.Start();
                    var noteId = note.Id;
                    // If deleting the note would also delete dependent elements, the deletion is
                    // rolled back and the note is kept.
                    if (_doc.Delete(noteId).Any(id => id != noteId)) { noteDelete.RollBack(); continue; }
                    noteDelete.Commit();
                }
                continue;
            }
            var previous = note?.GetEntity(schema);
            // Pinned notes, and notes whose text differs from the stored LastText, are treated as
            // user-owned and left unchanged.
            if (note != null && (note.Pinned || !PenetrationSizeLabelPolicy.CanRefresh(note.Text, previous.Get<string>("LastText"))))
            {
                Flag("pinned or manually edited size text was preserved; its size was not refreshed.");
                continue;
            }
            string size;
            // RegenerationFailedException is rethrown so it reaches the enclosing transaction; any
            // other failure only affects this opening.
            try { size = OpeningSize(item, _doc.GetUnits()); }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception error)
            {
                Flag($"size unavailable: {error.Message}");
                // With no note yet there is nothing to mark, so no placeholder is created; an
                // existing note is switched to SIZE UNAVAILABLE.
                if (note == null) continue;
                size = "SIZE UNAVAILABLE";
            }
            using var transaction = new SubTransaction(_doc);
            try
            {
                transaction.Start();
                var head = tag.TagHeadPosition;
                bool created = false, changed = false;
                if (note == null)
                {
                    var noteType = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    if (noteType == ElementId.InvalidElementId)
                        throw new InvalidOperationException("No default text-note type is loaded.");
                    // Places the note below the tag head by 1/60 ft of paper space times the view
                    // scale; at scale 48, for example, that is 0.8 ft in model space.
                    var anchor = head - view.UpDirection * (1.0 / 60.0 * view.Scale);
                    // Projects the anchor onto the view plane through view.Origin by removing its
                    // component along ViewDirection, so the note lies in the elevation's plane.
                    anchor -= view.ViewDirection *
                              (anchor - view.Origin).DotProduct(view.ViewDirection);
                    note = TextNote.Create(_doc, view.Id, anchor, size, new TextNoteOptions(noteType)
                    {
                        HorizontalAlignment = HorizontalTextAlignment.Center,
                        KeepRotatedTextReadable = true
                    });
                    if (note == null)
                        throw new InvalidOperationException("Revit did not create the size text.");
                    created = true;
                }
                else
                {
                    // Texts are compared after line endings are normalised, so a trailing newline
                    // alone does not count as a change.
                    if (PenetrationSizeLabelPolicy.NormalizeText(note.Text) != size)
                    {
                        note.Text = size;
                        changed = true;
                    }
                    // The note follows the tag by the same in-plane offset the tag head has moved
                    // since the last run. A missing or unreadable TagHead skips the move and
                    // leaves the note where it is.
                    if (TryPoint(previous.Get<string>("TagHead"), out var previousHead))
                    {
                        var delta = head - previousHead;
                        delta -= view.ViewDirection * delta.DotProduct(view.ViewDirection);
                        // Offsets at or below 1e-7 feet count as no movement, so tiny
                        // floating-point drift is not reported as an update.
                        if (delta.GetLength() > 1.0e-7)
                        {
                            ElementTransformUtils.MoveElement(_doc, note.Id, delta);
                            changed = true;
                        }
                    }
                }
                // A fresh entity replaces the old one on every run. It stores the text just
                // written as LastText, so the next run can tell generated text from hand edits.
                var entity = new Entity(schema);
                entity.Set("OpeningKey", key);
                entity.Set("LastText", size);
                entity.Set("TagHead", Point(head));
                entity.Set("TagUid", tag.UniqueId);
                note.SetEntity(entity);
                // Counters change only after a successful commit; an unchanged existing note still
                // commits but is counted nowhere.
                if (transaction.Commit() != TransactionStatus.Committed)
                    Flag("Revit rolled back the size label.");
                else if (created) result.Created++;
                else if (changed) result.Updated++;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception error)
            {
                // Rolls back only if the subtransaction is still open, e.g. when the type check or
                // TextNote.Create threw after Start.
                if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                Flag($"size label could not be refreshed: {error.Message}");
            }
        }
        return result;
    }

    /// <summary>
    /// Replaces a note's text with a status marker such as OPENING UNAVAILABLE and returns true
    /// only when that change commits. Pinned or hand-edited notes, and notes already showing the
    /// marker, are left alone and return false. LastText is set to the marker, so a later run still
    /// sees the note as generated and can overwrite it with a real size.
    /// </summary>
    private bool MarkUnavailable(TextNote note, Schema schema, string text, Action<string> warning)
    {
        var style = note.GetEntity(schema);
        if (note.Pinned || !PenetrationSizeLabelPolicy.CanRefresh(note.Text, style.Get<string>("LastText")))
        {
            warning?.Invoke($"Size label {note.Id} is pinned or manually edited; preserved for review.");
            return false;
        }
        if (PenetrationSizeLabelPolicy.NormalizeText(note.Text) == text) return false;
        using var transaction = new SubTransaction(_doc);
        try
        {
            transaction.Start();
            note.Text = text;
            style.Set("LastText", text);
            note.SetEntity(style);
            return transaction.Commit() == TransactionStatus.Committed;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch (Exception error)
        {
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            warning?.Invoke($"Size label {note.Id} could not be marked unavailable: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resolves the opening's size mapping from its saved signature and current family name,
    /// throwing with the mapping's message when none applies. Each length is then formatted with
    /// the document's length units; Annotate catches the throw and reports it for that opening
    /// only.
    /// </summary>
    internal static string OpeningSize(WallContent item, Units units)
    {
        var familyName = (item.Element as FamilyInstance)?.Symbol?.FamilyName;
        if (!PenetrationSizeMapping.TryRead(item.PenetrationMappingSignature, familyName,
            out var mapping, out var error)) throw new InvalidOperationException(error);
        return mapping.Label(selector => Length(item.Element, selector),
            value => UnitFormatUtils.Format(units, SpecTypeId.Length, value, false));
    }

    /// <summary>
    /// Finds the parameter named by a selector. A GUID string picks a shared parameter, and a
    /// "builtin:" prefix (in any case) is followed by a BuiltInParameter name. Anything else is a
    /// parameter name that must match at most one parameter. Returns the internal value only for a
    /// set, double-stored Length parameter; otherwise it returns null, which Label turns into an
    /// error.
    /// </summary>
    private static double? Length(Element element, string selector)
    {
        Parameter parameter;
        if (Guid.TryParse(selector, out var guid))
        {
            parameter = element.get_Parameter(guid);
        }
        else if (selector != null && selector.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase) &&
                 Enum.TryParse<BuiltInParameter>(selector.Substring(8), out var builtIn))
        {
            parameter = element.get_Parameter(builtIn);
        }
        else
        {
            var parameters = element.GetParameters(selector);
            if (parameters.Count > 1)
                throw new InvalidOperationException(
                    $"Ambiguous parameter '{selector}'; use its shared GUID in EZ Wall Penetrations.");
            parameter = parameters.FirstOrDefault();
        }
        return parameter != null && parameter.HasValue &&
               parameter.StorageType == StorageType.Double &&
               parameter.Definition.GetDataType() == SpecTypeId.Length
            ? parameter.AsDouble() : (double?)null;
    }

    /// <summary>
    /// Maps keys of the form owner|element UniqueId to tags in the view, where owner is "host" or
    /// the link instance's UniqueId, matching Key. Tags that reference anything other than exactly
    /// one element, or whose linked document or element cannot be resolved, are skipped. Tags are
    /// visited in ascending Id order and the first one per key wins, so the choice is stable
    /// between runs.
    /// </summary>
    private Dictionary<string, IndependentTag> Tags(View view)
    {
        var result = new Dictionary<string, IndependentTag>(StringComparer.Ordinal);
        using var collector = new FilteredElementCollector(_doc).OwnedByView(view.Id).OfClass(typeof(IndependentTag));
        foreach (var tag in collector.Cast<IndependentTag>().OrderBy(t => t.Id.Value))
        {
            var ids = tag.GetTaggedElementIds();
            if (ids.Count != 1) continue;
            var link = ids.First();
            Element element;
            string owner;
            if (link.LinkInstanceId != ElementId.InvalidElementId)
            {
                var instance = _doc.GetElement(link.LinkInstanceId) as RevitLinkInstance;
                element = instance?.GetLinkDocument()?.GetElement(link.LinkedElementId);
                owner = instance?.UniqueId;
            }
            else
            {
                element = _doc.GetElement(link.HostElementId);
                owner = "host";
            }
            if (element == null || owner == null) continue;
            var key = owner + "|" + element.UniqueId;
            if (!result.ContainsKey(key)) result.Add(key, tag);
        }
        return result;
    }

    /// <summary>
    /// Uses the same key format as Tags and the stored OpeningKey, so notes, tags and openings can
    /// be matched by string.
    /// </summary>
    private static string Key(WallContent item) =>
        (item.Source.IsLink ? item.Source.Link.UniqueId : "host") + "|" + item.Element.UniqueId;
    /// <summary>
    /// Serialises a point with round-trip "R" formatting in invariant culture; for example, (1.5,
    /// 0, 2) becomes "1.5|0|2", which TryPoint reads back exactly.
    /// </summary>
    private static string Point(XYZ point) =>
        string.Join("|", new[] { point.X, point.Y, point.Z }.Select(n => n.ToString("R", CultureInfo.InvariantCulture)));
    /// <summary>
    /// Accepts only exactly three finite invariant-culture numbers; null, empty or malformed text
    /// returns false with point set to null.
    /// </summary>
    private static bool TryPoint(string value, out XYZ point)
    {
        point = null;
        var parts = (value ?? string.Empty).Split('|');
        if (parts.Length != 3) return false;
        var values = new double[3];
        for (int i = 0; i < 3; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                double.IsNaN(values[i]) || double.IsInfinity(values[i])) return false;
        point = new XYZ(values[0], values[1], values[2]);
        return true;
    }

    /// <summary>
    /// Reuses the registered schema when Schema.Lookup finds it. Otherwise it builds one with four
    /// string fields, readable by anyone and writable only under the vendor id it sets.
    /// </summary>
    private static Schema GetSchema()
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema != null) return schema;
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("SELTELOR_InteriorPenetrationSize");
        builder.SetVendorId("SELTELOR");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        foreach (var field in new[] { "OpeningKey", "LastText", "TagHead", "TagUid" })
            builder.AddSimpleField(field, typeof(string));
        return builder.Finish();
    }
}
