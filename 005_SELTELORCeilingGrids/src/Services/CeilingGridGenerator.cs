/*
 * Turns each requested ceiling's model surface pattern into grid elements and reports what was
 * made, or in analyze mode only counts the pieces. Run opens one transaction group. When creating,
 * it first ensures the adaptive family, wall type, workset and sorted levels. It can delete
 * earlier grids whose mark matches a job, then calls ProcessCeiling for each job. ProcessCeiling
 * resets per-ceiling fields (transforms, mark, report, error list) that the placement methods
 * read. It measures the pattern with a temporary dimension, then walks pattern lines across the
 * bottom face and places walls, adaptive pieces and edge pieces, each step in its own transaction.
 */
using Autodesk.Revit.DB;
using SELTELOR.CeilingGrids.Infrastructure;
using SELTELOR.CeilingGrids.RevitVersioning;

namespace SELTELOR.CeilingGrids.Services;

/// <summary>
/// Re-creates a ceiling's surface pattern as grid elements in the active view:
/// on flat ceilings the pattern lines become walls of the grid width, on sloped
/// ceilings they become adaptive grid pieces, and the ceiling edges become adaptive pieces.
/// </summary>
public sealed class CeilingGridGenerator
{
    public const string FamilyName = "Ceiling Grids - Adaptive Points 2020";

    public const string MarkPrefix = "EZ Ceiling Grid|";

    /// <summary>
    /// Pieces, chords and face points closer together than this are skipped; it also sets how far
    /// inside a sloped piece's ends the walk starts.
    /// </summary>
    private const double MinSegment = 0.01;       // ~1/8 in; shorter pieces are dropped
    /// <summary>
    /// Used both as the probe step in WalkToFace and as the small shift given to the temporary
    /// dimension before it is read.
    /// </summary>
    private const double WalkStep = 0.1;          // feet, step used when walking a piece end onto the face
    private const double PlanTolerance = 0.000001;
    private const int MaxPatternLines = 20001;

    private readonly Document _doc;
    private readonly View _view;
    private readonly GridRequest _request;
    private readonly GridMode _mode;
    private readonly IProgressReporter? _progress;
    private readonly GridResult _result;
    /// <summary>
    /// Ids marked during the current InTransaction step; they count as created only if that step
    /// commits, and the list is emptied at the start and end of every step.
    /// </summary>
    private readonly List<ElementId> _pending = new();

    private FamilySymbol _symbol = null!;
    private WallType _wallType = null!;
    /// <summary>
    /// Null when the request names no workset, in which case MarkCreated leaves each element's
    /// workset alone.
    /// </summary>
    private WorksetId? _workset;
    /// <summary>
    /// Sorted by ascending project elevation so LevelBelow can take the last match.
    /// </summary>
    private List<Level> _levels = null!;

    // Geometry is read in the ceiling's own document and moved into the host with the link transform.
    private Transform _toHost = null!;
    /// <summary>
    /// Pattern lines are measured in the host view, so this moves them back into the ceiling's own
    /// geometry for intersecting with its face.
    /// </summary>
    private Transform _toSource = null!;
    /// <summary>
    /// These three are replaced by ProcessCeiling for every job, so all placement and failure
    /// handling writes to the ceiling being processed.
    /// </summary>
    private string _mark = null!;
    private CeilingReport _report = null!;
    private List<string> _ceilingErrors = null!;

    private CeilingGridGenerator(Document doc, View view, GridRequest request, GridMode mode,
        IProgressReporter? progress)
    {
        _doc = doc;
        _view = view;
        _request = request;
        _mode = mode;
        _progress = progress;
        // Requested is the number of jobs; the counters below are filled in as each ceiling is
        // processed.
        _result = new GridResult
        {
            Mode = mode,
            Requested = request.Jobs.Count
        };
    }

    /// <summary>
    /// False means analyze mode: pieces are counted in the report but no elements are made or
    /// deleted.
    /// </summary>
    private bool Creating => _mode == GridMode.Create;

    public static GridResult Run(Document doc, View view, GridRequest request, GridMode mode,
        IProgressReporter? progress = null)
        => new CeilingGridGenerator(doc, view, request, mode, progress).Run();

    private GridResult Run()
    {
        // All transactions below sit inside this group, so the whole run is kept or discarded as
        // one.
        using var group = new TransactionGroup(_doc, "EZ Ceiling Grids");
        group.Start();
        // Family, wall type, workset and levels are only needed to create elements, so analyze
        // mode skips loading or changing them.
        if (Creating)
        {
            _symbol = EnsureFamily();
            _wallType = EnsureWallType();
            _workset = EnsureWorkset();
            _levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .ToList();
            if (_levels.Count == 0)
                throw new InvalidOperationException("The model has no levels to host the grid walls.");
        }

        // Runs before any ceiling is processed so the new grids never get deleted with the old
        // ones that share their mark.
        if (_request.ReplacePrevious)
            DeletePrevious();

        for (var i = 0; i < _request.Jobs.Count; i++)
        {
            // Cancellation is checked before each ceiling, so a ceiling already started always
            // finishes; the result then holds only the ceilings done so far.
            if (_progress != null)
            {
                if (_progress.IsCancelled)
                {
                    _result.Cancelled = true;
                    break;
                }

                _progress.Report(i, _request.Jobs.Count, _request.Jobs[i].Label);
            }

            ProcessCeiling(_request.Jobs[i]);
        }

        // The group is kept only when something changed: new elements, or old ones deleted by
        // DeletePrevious. Otherwise the family load, wall type and workset changes are undone too,
        // and RolledBack tells a create run that this happened.
        if (Creating && (_result.Created.Count > 0 || _result.Replaced > 0))
            group.Assimilate();
        else
        {
            group.RollBack();
            _result.RolledBack = Creating;
        }

        return _result;
    }

    // --- family & element setup ---

    private FamilySymbol EnsureFamily()
    {
        var family = FindFamily();
        using var t = new Transaction(_doc, "Load ceiling grid family");
        t.Start();
        // A family already in the model is used as it is; only a missing one is loaded from the
        // file with the same name in the add-in folder.
        if (family == null)
        {
            var path = Path.Combine(AddinResources.Folder, FamilyName + ".rfa");
            if (!File.Exists(path))
                throw new FileNotFoundException("The ceiling grid family is missing from the add-in folder.", path);
            if (!_doc.LoadFamily(path, out family) || family == null)
                throw new InvalidOperationException("The ceiling grid family could not be loaded.");
        }

        // The first type of the family is used for every piece.
        var symbol = family.GetFamilySymbolIds()
                         .Select(id => _doc.GetElement(id))
                         .OfType<FamilySymbol>()
                         .FirstOrDefault()
                     ?? throw new InvalidOperationException($"The family '{FamilyName}' has no types.");
        if (!symbol.IsActive)
        {
            symbol.Activate();
            _doc.Regenerate(); // the new point instances need an activated type before host placement
        }

        t.Commit();
        return symbol;
    }

    private Family? FindFamily()
        => new FilteredElementCollector(_doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(f => f.Name == FamilyName);

    private List<WallType> WallTypes()
        => new FilteredElementCollector(_doc)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .ToList();

    /// <summary>
    /// Returns the wall type named in the request: reuses it when present, duplicates the first
    /// basic wall type when missing, and forces a single core layer of the grid width.
    /// </summary>
    private WallType EnsureWallType()
    {
        // Matching by name is exact; a name that belongs to a stacked or curtain type is refused
        // rather than changed.
        var name = _request.WallTypeName;
        var all = WallTypes();
        var existing = all.FirstOrDefault(w => w.Name == name);
        if (existing != null && existing.Kind != WallKind.Basic)
            throw new InvalidOperationException(
                $"'{name}' is a {existing.Kind} wall type. Choose the name of a basic wall type or a new name.");

        using var t = new Transaction(_doc, "Ceiling grid wall type");
        t.Start();

        // A duplicated type gets no material (invalid id); an existing type keeps the material of
        // its first layer.
        var materialId = ElementId.InvalidElementId;
        if (existing == null)
        {
            var basic = all.FirstOrDefault(w => w.Kind == WallKind.Basic)
                        ?? throw new InvalidOperationException("The model has no basic wall type to copy.");
            existing = (WallType)basic.Duplicate(name);
        }
        else
        {
            var layers = existing.GetCompoundStructure()?.GetLayers();
            if (layers is { Count: > 0 })
                materialId = layers[0].MaterialId;
        }

        // Whatever layers the type had are replaced by one structural core layer whose width is
        // the grid width, so the wall thickness equals the grid member width.
        var compound = existing.GetCompoundStructure()!;
        compound.SetNumberOfShellLayers(ShellLayerType.Exterior, 0);
        compound.SetNumberOfShellLayers(ShellLayerType.Interior, 0);
        compound.SetLayers(new List<CompoundStructureLayer>
        {
            new CompoundStructureLayer(_request.GridWidth, MaterialFunctionAssignment.Structure, materialId)
        });
        existing.SetCompoundStructure(compound);

        t.Commit();
        return existing;
    }

    private WorksetId? EnsureWorkset()
    {
        // A blank or whitespace-only name means no workset is assigned.
        var name = _request.WorksetName?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;
        if (!_doc.IsWorkshared)
            throw new InvalidOperationException("The model is no longer workshared. Reopen the grid options.");

        WorksetId? existing;
        using (var collector = new FilteredWorksetCollector(_doc))
        {
            // The match ignores case, so "Grids" finds an existing "grids" workset.
            existing = collector.OfKind(WorksetKind.UserWorkset)
                .FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        if (existing != null)
            return existing;
        // A missing workset is created only when the request allows it; the name is checked for
        // allowed characters and uniqueness first.
        if (!_request.CreateWorkset)
            throw new InvalidOperationException(
                $"The selected workset '{name}' is no longer available. Reopen the grid options and choose a workset.");
        if (!NamingUtils.IsValidName(name))
            throw new InvalidOperationException("The new workset name contains characters Revit does not allow.");
        if (!WorksetTable.IsWorksetNameUnique(_doc, name))
            throw new InvalidOperationException($"The workset name '{name}' is already in use. Choose another name.");

        using var t = new Transaction(_doc, "Ceiling grid workset");
        t.Start();
        Log.Info($"Creating workset '{name}'.");
        var id = Workset.Create(_doc, name).Id;
        t.Commit();
        return id;
    }

    private void DeletePrevious()
    {
        var family = FindFamily();
        var wallType = WallTypes().FirstOrDefault(w => w.Name == _request.WallTypeName);
        // Only marks of the ceilings in this request are matched, so grids from other ceilings are
        // left in place.
        var marks = new HashSet<string>(_request.Jobs.Select(j => j.Mark), StringComparer.Ordinal);

        // Candidates are the instances of every type of the grid family plus the walls of the
        // requested wall type; an element of either kind is stale only if its mark is one of the
        // job marks.
        var members = family == null
            ? Enumerable.Empty<Element>()
            : family.GetFamilySymbolIds()
                .SelectMany(id => new FilteredElementCollector(_doc)
                    .WherePasses(new FamilyInstanceFilter(_doc, id))
                    .ToElements());
        var walls = wallType == null
            ? Enumerable.Empty<Element>()
            : new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Where(w => w.GetTypeId() == wallType.Id);

        var stale = members.Concat(walls)
            .Where(e => marks.Contains(e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""))
            .Select(e => e.Id)
            .ToList();
        // The count is recorded in both modes, so analyze mode reports how many pieces a replace
        // would remove.
        _result.Replaced = stale.Count;
        if (stale.Count == 0 || !Creating)
            return; // analyze mode (or nothing to replace) makes no change
        using (var t = new Transaction(_doc, "Delete previous ceiling grids"))
        {
            t.Start();
            _doc.Delete(stale);
            t.Commit();
        }
    }

    // --- per-ceiling work ---

    private void ProcessCeiling(CeilingJob job)
    {
        // The inverse maps host coordinates back into the ceiling's document; for a host ceiling
        // both are the link transform of the job as given.
        _toHost = job.Source.ToHost;
        _toSource = _toHost.Inverse;
        _mark = job.Mark;
        _report = new CeilingReport(job);
        _ceilingErrors = new List<string>();
        _result.Reports.Add(_report);
        var ceiling = job.Ceiling;
        try
        {
            // The visibility check is made only for ceilings in the host model.
            if (job.Source.IsHost && ceiling.IsHidden(_view))
            {
                _result.Hidden++;
                _report.Status = "Hidden in the active view";
                return;
            }

            // Only the first bottom face is used, and it must be planar.
            var bottom = HostObjectUtils.GetBottomFaces(ceiling).FirstOrDefault()
                         ?? throw new InvalidOperationException("the ceiling has no bottom face");
            var face = ceiling.GetGeometryObjectFromReference(bottom) as PlanarFace
                       ?? throw new InvalidOperationException("the bottom face is not planar");
            var fillPattern = ModelPattern(job.Source.Document, face);
            if (fillPattern == null)
            {
                _result.NoPattern++;
                _report.Status = "No model surface pattern";
                return;
            }

            // A face counts as sloped unless its normal is vertical within 1e-9; a sloped face
            // gets adaptive pieces instead of walls.
            var sloped = Math.Abs(face.FaceNormal.Z) < 1 - 1e-9;
            var stableRef = bottom.ConvertToStableRepresentation(job.Source.Document);
            // At most two pattern directions are measured, even for patterns with more grids.
            var runIndices = Math.Min(2, fillPattern.GridCount);

            var measured = new List<PatternLines>();
            for (var i = 1; i <= runIndices; i++)
            {
                var references = new ReferenceArray();
                for (var j = 0; j < 2; j++)
                {
                    // The two references for direction i use hatch indices i and i + 2 ×
                    // GridCount; with GridCount 2 that is 1 and 5 for the first direction, then 2
                    // and 6.
                    var reference = ParseHatchReference(job, stableRef, i + j * fillPattern.GridCount * 2);
                    if (reference != null)
                        references.Append(reference);
                }

                // Missing one of the two references only skips this direction; the other direction
                // and the edges are still tried.
                if (references.Size < 2)
                {
                    _ceilingErrors.Add(
                        $"pattern direction {i}: could not read both surface pattern lines; " +
                        "check that the ceiling pattern is visible in a reflected ceiling plan");
                    continue;
                }

                try
                {
                    measured.Add(Measure(references));
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _ceilingErrors.Add($"pattern direction {i}: {ex.Message}");
                }
            }

            // The first measured direction is the main runners, the next one the cross tees.
            if (measured.Count == 2 && measured[1].Spacing > measured[0].Spacing + MinSegment)
                measured.Reverse();
            for (var i = 0; i < measured.Count; i++)
            {
                var lines = measured[i];
                var kind = i == 0 ? LineKind.Main : LineKind.Cross;
                // Each direction is its own step, so a failure in main runners is recorded and
                // cross tees and edges are still placed.
                Attempt(kind == LineKind.Main ? "main runners" : "cross tees", () =>
                    InTransaction("Ceiling grid lines", () => PlaceLines(face, lines, kind, sloped)));
            }

            // Edges are placed even when no pattern direction could be measured.
            Attempt("edges", () => InTransaction("Ceiling grid edges", () => PlaceEdges(face)));

            Log.Info(
                $"Ceiling {job.Label}: measured {measured.Count}/{runIndices} pattern direction(s); " +
                $"main runners {_report.Main}, cross tees {_report.Cross}, edges {_report.Edges}.");
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _ceilingErrors.Add(ex.Message);
        }

        // A ceiling counts as done only with no recorded error, including errors added by the
        // failure handler during commits.
        if (_ceilingErrors.Count == 0)
        {
            _result.CeilingsDone++;
            return;
        }

        _result.CeilingsWithErrors++;
        _report.Status = string.Join("; ", _ceilingErrors);
        foreach (var error in _ceilingErrors)
            _result.Errors.Add($"{job.Label}: {error}");
        Log.Warn($"Ceiling {job.Label}: {_report.Status}");
    }

    /// <summary>
    /// Turns any exception from a step into an error prefixed with the step name, so the remaining
    /// steps of the ceiling still run.
    /// </summary>
    private void Attempt(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _ceilingErrors.Add($"{step}: {ex.Message}");
        }
    }

    /// <summary>The ceiling's surface pattern, if it is a model pattern.</summary>
    private static FillPattern? ModelPattern(Document source, PlanarFace face)
    {
        // Read from the ceiling's own document, since a linked ceiling's material lives there.
        var material = source.GetElement(face.MaterialElementId) as Material;
        var element = material == null ? null : source.GetElement(material.SurfaceForegroundPatternId) as FillPatternElement;
        var pattern = element?.GetFillPattern();
        // No material, no pattern element, a solid fill or a drafting pattern all count as having
        // no model pattern.
        if (pattern == null || pattern.IsSolidFill || pattern.Target == FillPatternTarget.Drafting)
            return null;
        return pattern;
    }

    private Reference? ParseHatchReference(CeilingJob job, string stableRef, int index)
    {
        string localRef;
        if (job.Source.IsHost)
        {
            // A host ceiling uses its face's stable reference with the hatch index appended.
            localRef = $"{stableRef}/{index}";
        }
        else
        {
            // Attach the last ten characters of the source reference to the link
            // representation of the same ceiling.
            var suffix = stableRef.Length >= 10 ? stableRef[^10..] : stableRef;
            // A linked ceiling gets a reference built from the link instance's unique id and the
            // ceiling's id, so the dimension can be created in the host view.
            localRef = $"{job.Source.LinkInstance!.UniqueId}:0:RVTLINK:{job.Ceiling.Id}{suffix}/{index}";
        }

        try
        {
            // A string that does not parse yields null, which ProcessCeiling reports as an
            // unreadable pattern line.
            return Reference.ParseFromStableRepresentation(_doc, localRef);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates a temporary dimension between the two pattern-line references, reads its spacing and
    /// line, and always rolls the transaction back, so the dimension never stays in the model.
    /// </summary>
    private PatternLines Measure(ReferenceArray references)
    {
        using var t = new Transaction(_doc, "Measure ceiling pattern");
        t.Start();
        try
        {
            // The line given here only places the dimension at first; the measured direction is
            // read back from the dimension's own curve after regeneration.
            var dimension = _doc.Create.NewDimension(_view,
                Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), references);
            if (dimension == null)
                throw new InvalidOperationException("could not create a dimension between the surface pattern lines");

            ElementTransformUtils.MoveElement(_doc, dimension.Id, new XYZ(WalkStep, 0, 0));
            _doc.Regenerate();

            // A dimension without a single value gives -1, which fails the check below together
            // with NaN, infinite or tiny spacings.
            var spacing = dimension.Value.GetValueOrDefault(-1);
            if (spacing <= MinSegment || double.IsNaN(spacing) || double.IsInfinity(spacing))
                throw new InvalidOperationException(
                    "could not measure the surface pattern spacing; check that both pattern directions " +
                    "are visible in a reflected ceiling plan");

            var line = dimension.Curve as Line
                       ?? throw new InvalidOperationException("the surface pattern dimension has no straight measurement line");
            // The values read here are kept after the rollback and are in host coordinates.
            var direction = line.Direction;

            // Two full pattern lines sit on the measurement line, one spacing apart centered on it.
            return new PatternLines
            {
                Direction = direction,
                Origin = dimension.Origin - direction.Multiply(spacing / 2.0),
                Spacing = spacing
            };
        }
        finally
        {
            t.RollBack();
        }
    }

    /// <summary>
    /// Lays out the whole family of parallel pattern lines that cover the face in plan and hands
    /// each line to ProjectLines.
    /// </summary>
    private void PlaceLines(PlanarFace face, PatternLines lines, LineKind kind, bool sloped)
    {
        // Measured values are in host coordinates; the face belongs to the ceiling's document, so
        // they are moved into its coordinates first.
        var direction = _toSource.OfVector(lines.Direction).Normalize();
        var origin = _toSource.OfPoint(lines.Origin);
        var spacing = lines.Spacing;
        var z = face.Origin.Z;

        // The dimension runs across the pattern lines, so the lines run along this axis in plan.
        var across = direction.CrossProduct(face.FaceNormal).Normalize();
        var axis = Flat(across, 0);
        if (axis.GetLength() <= PlanTolerance)
            throw new InvalidOperationException("the surface pattern lines cannot be projected into plan");
        axis = axis.Normalize();
        // Successive pattern lines are one step apart along this plan direction.
        var normal = axis.CrossProduct(XYZ.BasisZ);

        // The signed distance between neighbouring lines along the plan normal; on a sloped face
        // this is the plan-projected part of the spacing.
        var step = (direction * spacing).DotProduct(normal);

        var box = face.GetBoundingBox();
        // The four corners of the face's UV box bound the face, so their offsets along the normal
        // and the axis give the span the lines must cover.
        var corners = new[]
        {
            face.Evaluate(box.Min),
            face.Evaluate(new UV(box.Min.U, box.Max.V)),
            face.Evaluate(box.Max),
            face.Evaluate(new UV(box.Max.U, box.Min.V))
        };
        var min = corners.Min(p => (p - origin).DotProduct(normal));
        var max = corners.Max(p => (p - origin).DotProduct(normal));
        // Line number n lies (First + n) × step from the origin; GridLineRange picks First and
        // Count from the corner span, the tolerance and the line limit.
        var range = GridLineRange.Create(min, max, step, PlanTolerance, MaxPatternLines);

        var minT = corners.Min(p => (p - origin).DotProduct(axis));
        var maxT = corners.Max(p => (p - origin).DotProduct(axis));
        var center = Flat(origin + axis * ((minT + maxT) / 2), z);
        // Each line reaches past the face by at least one foot or one spacing on both ends: with
        // minT -3, maxT 7 and spacing 2, the centre is at 2, half is 7, and the line runs from -5
        // to 9.
        var half = (maxT - minT) / 2 + Math.Max(spacing, 1);

        // All edge loops are used, so inner loops (openings) also cut the lines.
        var loops = face.GetEdgesAsCurveLoops();
        for (var i = 0; i < range.Count; i++)
        {
            var offset = normal * ((range.First + i) * step);
            var start = center + offset - axis * half;
            var end = center + offset + axis * half;
            ProjectLines(start, end, loops, face, sloped, kind);
        }
    }

    /// <summary>
    /// Intersects a pattern line with the ceiling outline and creates a piece between each two
    /// consecutive hit points: an adaptive piece on a sloped face, a wall on a flat face where
    /// the middle of the piece lies on the face.
    /// </summary>
    private bool ProjectLines(XYZ startPoint, XYZ endPoint, IList<CurveLoop> loops, PlanarFace face,
        bool sloped, LineKind kind)
    {
        // Hits from every loop are collected together, so pieces are split at openings as well as
        // at the outline.
        var hits = new List<XYZ>();
        foreach (var loop in loops)
        {
            foreach (var curve in loop)
            {
                // Straight edges, and on sloped faces curved edges too, are cut in plan between
                // their end points.
                if (curve is Line || sloped)
                {
                    if (TryIntersectInPlan(startPoint, endPoint, curve, out var hit))
                        hits.Add(hit);
                    continue;
                }

                // Curved edges of a flat face: cut them with the pattern line at the face elevation.
                hits.AddRange(RevitCompat.IntersectionPoints(curve,
                    Line.CreateBound(Flat(startPoint, face.Origin.Z), Flat(endPoint, face.Origin.Z))));
            }
        }

        // A line that touches the outline fewer than twice produces no pieces.
        if (hits.Count < 2)
            return false;
        var axis = (endPoint - startPoint).Normalize();
        // Sorting along the line makes each consecutive pair of hits one candidate piece,
        // alternately inside and outside the face.
        var ordered = hits.OrderBy(p => (p - startPoint).DotProduct(axis)).ToList();
        var segments = new List<(XYZ Start, XYZ End)>();
        for (var i = 0; i < ordered.Count - 1; i++)
        {
            // Consecutive hits no more than MinSegment apart, such as a corner found by two edges,
            // give no piece.
            if (ordered[i].DistanceTo(ordered[i + 1]) > MinSegment)
                segments.Add((ordered[i], ordered[i + 1]));
        }

        if (segments.Count == 0)
            return false;
        foreach (var (start, end) in segments)
        {
            if (sloped)
                PlaceSlopedPiece(start, end, face, kind);
            else if (face.Project((start + end) / 2) != null)
                PlaceWall(start, end, kind);
        }

        // True once at least one candidate piece was found, whether or not any piece was placed.
        return true;
    }

    /// <summary>
    /// Intersects the pattern line with an edge in plan; the crossing point takes the pattern
    /// line's elevation.
    /// </summary>
    private static bool TryIntersectInPlan(XYZ startPoint, XYZ endPoint, Curve edge, out XYZ? hit)
    {
        // Each line is written as a·x + b·y + c = 0 and the pair is solved by Cramer's rule; the
        // pattern line is unbounded, and the edge is bounded by its end points.
        hit = null;

        // Intersect the infinite line (start-end) with the edge segment in plan; both carry the
        // pattern line's elevation so the results line up with the face.
        var a1 = startPoint.Y - endPoint.Y;
        var b1 = endPoint.X - startPoint.X;
        var c1 = endPoint.Y * startPoint.X - startPoint.Y * endPoint.X;
        var e0 = edge.GetEndPoint(0);
        var e1 = edge.GetEndPoint(1);
        var a2 = e0.Y - e1.Y;
        var b2 = e1.X - e0.X;
        var c2 = e1.Y * e0.X - e0.Y * e1.X;
        var det = a1 * b2 - a2 * b1;
        // A zero determinant means the lines are parallel in plan, so there is no single crossing.
        if (det == 0)
            return false;
        // For line (0,0)-(10,0) and edge (5,-1)-(5,1): a1=0, b1=10, c1=0, a2=-2, b2=0, c2=10,
        // det=20, giving x=5 and y=0.
        var x = (b1 * c2 - b2 * c1) / det;
        var y = (a2 * c1 - a1 * c2) / det;
        // A crossing is accepted within 0.05 of the edge's end-point box, so hits at shared
        // corners are not lost to rounding.
        if (x < Math.Min(e0.X, e1.X) - 0.05 || x > Math.Max(e0.X, e1.X) + 0.05)
            return false;
        if (y < Math.Min(e0.Y, e1.Y) - 0.05 || y > Math.Max(e0.Y, e1.Y) + 0.05)
            return false;
        hit = new XYZ(x, y, startPoint.Z);
        return true;
    }

    /// <summary>
    /// On a sloped face each end of the piece is walked inwards until it lies on the face,
    /// and an adaptive piece is placed between the two face points.
    /// </summary>
    private void PlaceSlopedPiece(XYZ a, XYZ b, PlanarFace face, LineKind kind)
    {
        // A piece whose midpoint is not above or below the face is outside it and is skipped.
        if (VerticalHit(face, (a + b) / 2) == null)
            return;

        var direction = (b - a).Normalize();
        var length = a.DistanceTo(b);
        // Each end starts MinSegment inside the piece and steps inward until a vertical line there
        // meets the face; the hit point carries the face's height at that spot.
        var first = WalkToFace(face, a + MinSegment * direction, direction, length);
        var last = WalkToFace(face, b - MinSegment * direction, direction.Negate(), length);
        // No piece is placed if either end never reaches the face or the two face points lie too
        // close together.
        if (first != null && last != null && first.DistanceTo(last) > MinSegment)
            PlaceMember(first, last, kind);
    }

    private static XYZ? WalkToFace(PlanarFace face, XYZ start, XYZ direction, double maxDistance)
    {
        // A 3-foot piece is probed about 31 times per end before giving up.
        for (double t = 0; t <= maxDistance; t += WalkStep)
        {
            var hit = VerticalHit(face, start + direction * t);
            if (hit != null)
                return hit;
        }

        return null;
    }

    private static XYZ? VerticalHit(PlanarFace face, XYZ point)
    {
        // The vertical line reaches a million feet above and below the point, so any face height
        // is crossed; only the first intersection is used.
        var vertical = Line.CreateBound(point + XYZ.BasisZ * 1_000_000, point - XYZ.BasisZ * 1_000_000);
        face.Intersect(vertical, out var results);
        return results is { Size: > 0 } ? results[0].XYZPoint : null;
    }

    private void PlaceEdges(PlanarFace face)
    {
        // Every loop, openings included, gets edge pieces.
        foreach (var loop in face.GetEdgesAsCurveLoops())
        {
            // Straight edges become one piece of any length; curved edges are split into
            // tessellated chords, dropping chords of MinSegment or less.
            foreach (var curve in loop)
                if (curve is Line)
                    PlaceMember(curve.GetEndPoint(0), curve.GetEndPoint(1), LineKind.Edge);
                else
                {
                    var points = curve.Tessellate();
                    for (var i = 0; i < points.Count - 1; i++)
                        if (points[i].DistanceTo(points[i + 1]) > MinSegment)
                            PlaceMember(points[i], points[i + 1], LineKind.Edge);
                }
        }
    }

    private void PlaceWall(XYZ a, XYZ b, LineKind kind)
    {
        // Record counts the piece first, so the report in analyze mode matches what a create run
        // would place.
        if (Record(a, b, kind))
            return;
        var start = _toHost.OfPoint(a);
        var end = _toHost.OfPoint(b);
        // The wall is hosted on the highest level at or below its own height, with the base offset
        // set so its base sits at the face height.
        var level = LevelBelow(start.Z);
        var wall = Wall.Create(_doc, Line.CreateBound(start, end), _wallType.Id, level.Id,
            _request.HeightOf(kind), start.Z - level.ProjectElevation, false, false);
        wall.get_Parameter(BuiltInParameter.LEVEL_PARAM_OFFSET)?.Set(0);
        MarkCreated(wall);
    }

    private void PlaceMember(XYZ a, XYZ b, LineKind kind)
    {
        if (Record(a, b, kind))
            return;
        // Height and width come from the request; a missing or read-only parameter throws, and the
        // whole step is recorded as an error.
        var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(_doc, _symbol);
        // Only Height and Width matter: the point positions below set the length.
        SetLength(instance, "Height", _request.HeightOf(kind));
        SetLength(instance, "Width", _request.GridWidth);
        var ids = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
        // The first placement point goes to a; every other point goes to b. Points are moved into
        // host coordinates.
        for (var i = 0; i < ids.Count; i++)
            ((ReferencePoint)_doc.GetElement(ids[i])).Position = _toHost.OfPoint(i == 0 ? a : b);
        MarkCreated(instance);
    }

    /// <summary>
    /// Counts the piece in the report and returns true when the run only analyzes,
    /// so that nothing is created.
    /// </summary>
    private bool Record(XYZ a, XYZ b, LineKind kind)
    {
        // Edges and any other kind share the edge counter.
        switch (kind)
        {
            case LineKind.Main: _report.Main++; break;
            case LineKind.Cross: _report.Cross++; break;
            default: _report.Edges++; break;
        }

        // Length accumulates in Revit internal units (feet), in the ceiling's own coordinates.
        _report.Length += a.DistanceTo(b);
        return !Creating;
    }

    private static void SetLength(Element element, string name, double feet)
    {
        // The value must be a writable double parameter, set in feet.
        var parameter = element.LookupParameter(name);
        if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
            throw new InvalidOperationException($"The grid family has no editable length parameter '{name}'.");
        parameter.Set(feet);
    }

    private void MarkCreated(Element element)
    {
        // The mark ties the element to its ceiling so DeletePrevious can find it when the grid is
        // replaced.
        element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(_mark);
        if (_workset != null)
            element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.Set(_workset.IntegerValue);
        // The id waits in _pending until InTransaction knows whether the step committed.
        _pending.Add(element.Id);
    }

    private Level LevelBelow(double z)
        => _levels.LastOrDefault(l => l.ProjectElevation <= z + PlanTolerance) ?? _levels[0];

    /// <summary>
    /// Keeps X and Y and replaces the height.
    /// </summary>
    private static XYZ Flat(XYZ point, double z) => new(point.X, point.Y, z);

    /// <summary>
    /// During a real run each step runs in its own transaction whose failures go to the
    /// ceiling's error list; only elements of a committed step are counted as created. In
    /// analyze mode pieces are only counted, so the action runs without a transaction.
    /// </summary>
    private void InTransaction(string name, Action action)
    {
        // Analyze mode only counts pieces through Record, so no transaction is needed.
        if (!Creating)
        {
            action();
            return;
        }

        using var t = new Transaction(_doc, name);
        _pending.Clear();
        var options = t.GetFailureHandlingOptions();
        // Failure messages from this commit are appended to the current ceiling's error list.
        options.SetFailuresPreprocessor(new GridFailureHandler(_ceilingErrors));
        options.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(options);
        t.Start();
        action();
        var status = t.Commit();
        // A step that did not commit adds an error and discards its pending ids, since those
        // elements no longer exist.
        if (status != TransactionStatus.Committed)
        {
            _ceilingErrors.Add($"{name} rolled back ({status}).");
            _pending.Clear();
            return;
        }

        foreach (var id in _pending)
        {
            var element = _doc.GetElement(id);
            // Elements removed while failures were resolved are not counted as created.
            if (element == null)
                continue;
            _result.Created.Add(id);
            if (element is Wall)
                _result.Walls++;
            else
                _result.Members++;
        }

        _pending.Clear();
    }

    /// <summary>
    /// Direction, origin and spacing of one measured pattern direction, all in host coordinates.
    /// </summary>
    private sealed class PatternLines
    {
        public XYZ Direction;
        public XYZ Origin;
        public double Spacing;
    }

    /// <summary>
    /// Warnings are deleted. Errors are recorded for the per-ceiling report and resolved where
    /// a resolution exists; an error without one rolls the transaction back.
    /// </summary>
    private sealed class GridFailureHandler : IFailuresPreprocessor
    {
        private readonly List<string> _errors;

        public GridFailureHandler(List<string> errors) => _errors = errors;

        /// <summary>
        /// Returns as soon as an error has no resolution, so later messages in that pass are not
        /// recorded; resolving any error asks for the commit to go ahead with the resolved state.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var changed = false;
            foreach (var message in failuresAccessor.GetFailureMessages())
            {
                if (message.GetSeverity() == FailureSeverity.Warning)
                {
                    failuresAccessor.DeleteWarning(message);
                    continue;
                }

                _errors.Add(message.GetDescriptionText());
                if (!message.HasResolutions())
                    return FailureProcessingResult.ProceedWithRollBack;
                failuresAccessor.ResolveFailure(message);
                changed = true;
            }

            return changed ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }
}
