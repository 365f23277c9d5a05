/*
 * Turns a documentation request into a plan. For each selected parameter value it plans a plan
 * view and up to two section views, each with its crop, template, scale and name. When sheets are
 * requested and the title block was measured, it then lays those views onto sheets and numbers
 * them. Build drives the whole process: it validates the request, indexes geometry by value, plans
 * the values in request order, resolves view names against the snapshot, and only then lays out
 * and numbers sheets. Problems are recorded as issues on the plan, values, views and sheets; only
 * a null request throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Planning
{
	public static class DocumentationPlanner
	{
		/// <summary>
		/// Entry point; the returned plan carries every issue found, so callers inspect issues
		/// rather than catching exceptions.
		/// </summary>
		public static DocumentationPlan Build(DocumentationRequest request, IReadOnlyList<ValueGeometry> geometry, ProjectSnapshot snapshot, Rect2 titleBlockOutline)
		{
			if (request == null) throw new ArgumentNullException("request");
			// Replaces a null snapshot so that later lookups never read a null snapshot.
			snapshot = snapshot ?? new ProjectSnapshot();
			var plan = new DocumentationPlan { DocumentKey = request.DocumentKey, Request = request, TitleBlockOutline = titleBlockOutline };
			// Request-level errors are recorded but do not stop planning, so a plan is still
			// produced for preview.
			ValidateRequest(request, snapshot, titleBlockOutline, plan);
			// Geometry is keyed by exact, case-sensitive value; if the same value appears twice,
			// only the first entry is kept.
			var byValue = (geometry ?? Array.Empty<ValueGeometry>()).GroupBy(g => g.Value, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
			int sequence = 0;
			foreach (var group in request.Values)
			{
				// Sequence starts at 1 and follows request order; it feeds the Sequence naming
				// token.
				sequence++;
				// A value with no geometry gets a null geo, and PlanValue then reports it as
				// having no measurable elements.
				byValue.TryGetValue(group.Value, out var geo);
				plan.Values.Add(PlanValue(request, snapshot, group, geo, sequence));
			}
			// Names must be resolved before layout, because sheet placement works from the
			// finished views.
			PlanValidator.ResolveViewNames(plan, snapshot);
			// Layout needs all three conditions. A missing or unmeasured title block therefore
			// skips sheets entirely, while the validation error still stands.
			bool create = request.CreateSheets && titleBlockOutline != null && request.TitleBlockTypeId.HasValue;
			if (create) { foreach (var value in plan.ActiveValues) LayoutValue(request, titleBlockOutline, value); AssignSheetNumbers(plan, snapshot); }
			return plan;
		}
		private static void ValidateRequest(DocumentationRequest request, ProjectSnapshot snapshot, Rect2 outline, DocumentationPlan plan)
		{
			// An empty selection is an error, but Build still returns an empty plan.
			if (request.Values.Count == 0) plan.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.General, "No parameter values are selected."));
			// Unknown tokens are only warnings, because the expansion leaves them in the text
			// literally.
			foreach (var pattern in Patterns(request.Naming)) foreach (var token in NamingEngine.FindUnknownTokens(pattern.pattern)) plan.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.UnknownToken, pattern.label + " pattern uses unknown token {" + token + "}; it will appear literally."));
			if (request.CreateSheets)
			{
				// The outline check is an else branch, so a missing title block is reported once
				// rather than twice.
				if (!request.TitleBlockTypeId.HasValue || snapshot.TitleBlocks.All(t => t.Id != request.TitleBlockTypeId.Value)) plan.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.TitleBlockMissing, "The selected title block is not available in this project."));
				else if (outline == null) plan.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.TitleBlockMissing, "The size of the selected title block could not be measured."));
				// The counter is discarded here; AssignSheetNumbers creates it again and silently
				// numbers nothing if this check failed.
				if (!SheetNumbering.TryCreate(request.Naming.SheetNumberPrefix, request.Naming.SheetNumberStart, request.Naming.SheetNumberSuffix, out _)) plan.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.InvalidSheetNumberStart, "Sheet starting number \"" + request.Naming.SheetNumberStart + "\" must contain digits only."));
			}
			if (NeedsPlan(request) && snapshot.ViewFamilyTypes.All(t => t.Id != request.PlanViewFamilyTypeId)) plan.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.General, "No plan view type is selected."));
			if (SectionCount(request) > 0 && snapshot.ViewFamilyTypes.All(t => t.Id != request.SectionViewFamilyTypeId)) plan.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.General, "No section view type is selected."));
		}
		private static IEnumerable<(string label, string pattern)> Patterns(NamingOptions n)
		{
			yield return ("Plan name", n.PlanNamePattern); yield return ("Section name", n.SectionNamePattern); yield return ("Sheet name", n.SheetNamePattern); yield return ("Multi-sheet suffix", n.MultiSheetNameSuffix);
		}
		/// <summary>
		/// Every preset needs a plan view except Generic with SectionsOnly.
		/// </summary>
		public static bool NeedsPlan(DocumentationRequest r) => r.Preset != DocumentationPresetKind.Generic || r.GenericViews != GenericViewSet.SectionsOnly;
		/// <summary>
		/// Wall and Foundation always want 2 sections. Generic wants 0 for PlanOnly, 1 for
		/// PlanAndOneSection, and 2 for anything else, including SectionsOnly.
		/// </summary>
		public static int SectionCount(DocumentationRequest r) => r.Preset is DocumentationPresetKind.Wall or DocumentationPresetKind.Foundation ? 2 : r.GenericViews switch { GenericViewSet.PlanOnly => 0, GenericViewSet.PlanAndOneSection => 1, _ => 2 };
		private static ValuePlan PlanValue(DocumentationRequest request, ProjectSnapshot snapshot, ValueGroup group, ValueGeometry geometry, int sequence)
		{
			// Level data comes from geometry, so a value without geometry has no level name and
			// LevelSource.None.
			var value = new ValuePlan { Value = group.Value, Sequence = sequence, ElementCount = group.ElementCount, ElementIds = group.ElementIds.ToList(), CategoryCounts = new Dictionary<string, int>(group.CategoryCounts), LevelName = geometry?.Level?.Name, LevelSource = geometry?.LevelSource ?? LevelSource.None };
			// Returning early leaves the value with no views, which later layout skips.
			if (group.ElementCount == 0) { value.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.ZeroElements, "No valid elements carry this value.")); return value; }
			// Elements without bounds are dropped. If none remain, planning stops here, which also
			// guarantees the Aggregate below has at least one box.
			var elements = geometry?.Elements.Where(e => e.Bounds != null).ToList() ?? new List<ElementGeometry>(); if (elements.Count == 0) { value.Issues.Add(new PlanIssue(IssueSeverity.Error, IssueCode.SectionNotGenerated, "None of the elements has measurable geometry; nothing can be documented.")); return value; }
			if (group.Levels.Count > 1) value.Issues.Add(new PlanIssue(IssueSeverity.Info, IssueCode.LevelUndetermined, $"Elements span {group.Levels.Count} levels; the plan uses {value.LevelName ?? "the dominant level"}."));
			// One token set is shared by the plan view and both section names; SetName adds the
			// per-view tokens to a copy.
			var tokens = new Dictionary<string, string> { ["ParameterName"] = request.Parameter?.Name ?? string.Empty, ["ParameterValue"] = group.Value, ["Level"] = value.LevelName ?? string.Empty, ["Sequence"] = sequence.ToString(), ["Discipline"] = request.Naming.Discipline ?? string.Empty, ["SubDiscipline"] = request.Naming.SubDiscipline ?? string.Empty };
			Box3 bounds = elements.Select(e => e.Bounds).Aggregate((a, b) => a.Union(b));
			if (NeedsPlan(request)) value.Views.Add(PlanView(request, snapshot, geometry, elements, bounds, tokens));
			int wanted = SectionCount(request);
			// Wall sections ignore the wanted count, so Take trims the result. Each of the labels
			// A and B that falls within the wanted count but is missing from the specs gets a
			// warning; for example, wanted 2 with only spec A gives a warning for B.
			if (wanted > 0) { var specs = request.Preset == DocumentationPresetKind.Wall ? SectionPlanner.PlanWall(elements, request.CropPadding) : SectionPlanner.PlanFoundation(elements, request.CropPadding, wanted); foreach (var spec in specs.Take(wanted)) value.Views.Add(SectionView(request, snapshot, spec, tokens)); foreach (var label in new[] { "A", "B" }.Take(wanted).Where(l => specs.All(s => s.Label != l))) value.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.SectionNotGenerated, "Section " + label + " cannot be generated: the selected geometry has no usable extent in that direction.")); }
			return value;
		}
		private static PlannedView PlanView(DocumentationRequest request, ProjectSnapshot snapshot, ValueGeometry geometry, IReadOnlyList<ElementGeometry> elements, Box3 bounds, Dictionary<string, string> tokens)
		{
			// The plan's bottom elevation is the lowest element bound, so the plan can reach below
			// the level.
			var view = new PlannedView { Kind = PlannedViewKind.Plan, ViewFamilyTypeId = request.PlanViewFamilyTypeId, Scale = request.PlanScale, LevelId = geometry?.Level?.Id, PlanBottomElevation = bounds.Min.Z, AnnotationCropOffset = request.AnnotationCrop ? request.AnnotationCropOffset : 0 };
			SetPlanCrop(view, elements, bounds, request.CropPadding);
			ApplyTemplate(view, request.PlanTemplateId, snapshot, "Plan");
			// A plan without a level stays in the plan but is marked Skip, so layout leaves it
			// out.
			if (!view.LevelId.HasValue) { view.Action = PlannedAction.Skip; view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.LevelUndetermined, "Unable to determine a level for these elements; the plan view is skipped.")); }
			else if (geometry.LevelSource == LevelSource.Geometry) view.Issues.Add(new PlanIssue(IssueSeverity.Info, IssueCode.LevelUndetermined, "Level " + geometry.Level.Name + " was inferred from element elevations."));
			ViewTemplateInfo template = FindTemplate(snapshot, view.TemplateId);
			// The 1e-6 tolerance stops elements sitting exactly on the level from triggering the
			// View Range warning.
			if (template != null && template.ControlsViewRange && geometry?.Level != null && bounds.Min.Z < geometry.Level.Elevation - 1e-6)
				view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.TemplateControlsViewRange, $"Template \"{template.Name}\" controls View Range; elements below {geometry.Level.Name} may not display."));
			// Plan views pass no section label, so the SectionLabel token expands to empty.
			SetName(view, request.Naming.PlanNamePattern, tokens, request.Naming.PlanTypeAbbreviation, null);
			return view;
		}
		internal static void SetPlanCrop(PlannedView view, IReadOnlyList<ElementGeometry> elements, Box3 bounds, double padding)
		{
			// Use the union of per-element horizontal footprints: the axis-aligned bounding box can overshoot an L-shaped slab by the whole notch area.
			var points = elements.SelectMany(e => e.Footprint.Count > 0 ? e.Footprint : (IEnumerable<Vec2>)e.Bounds.CornersXY()).ToList();
			// The rectangle may be null, in which case the padded axis-aligned box is used as the
			// crop.
			var rect = PlanarAnalysis.MinimumAreaRectangle(points);
			var xy = bounds.Expand(padding, 0);
			if (rect != null)
			{
				// Padding is added to each half-extent, so the rotated rectangle grows by the
				// padding on every side.
				var rotated = new OrientedRect(rect.Center, rect.U, rect.HalfU + padding, rect.HalfV + padding);
				// The rotated crop is used only if it is at least 15% smaller; for a padded 10×10
				// box (area 100), the rotated area must be below 85.
				if (rotated.Area < 0.85 * xy.SizeX * xy.SizeY)
				{
					// Corners run +U+V, −U+V, −U−V, +U−V, which goes around the rectangle in
					// order.
					var outline = new List<Vec2> { rotated.Center + rotated.U * rotated.HalfU + rotated.V * rotated.HalfV, rotated.Center - rotated.U * rotated.HalfU + rotated.V * rotated.HalfV, rotated.Center - rotated.U * rotated.HalfU - rotated.V * rotated.HalfV, rotated.Center + rotated.U * rotated.HalfU - rotated.V * rotated.HalfV };
					view.PlanCropOutline = outline;
					// PlanCrop becomes the axis-aligned box around the rotated corners, keeping
					// the element Z range.
					view.PlanCrop = new Box3(new Vec3(outline.Min(c => c.X), outline.Min(c => c.Y), bounds.Min.Z), new Vec3(outline.Max(c => c.X), outline.Max(c => c.Y), bounds.Max.Z));
					return;
				}
			}
			// Fallback when no rectangle exists or rotation saves too little area.
			view.PlanCrop = xy;
		}
		private static PlannedView SectionView(DocumentationRequest request, ProjectSnapshot snapshot, SectionSpec spec, Dictionary<string, string> tokens)
		{
			// Sections carry their SectionSpec; their crop comes from the spec rather than from
			// SetPlanCrop.
			var view = new PlannedView { Kind = PlannedViewKind.Section, SectionLabel = spec.Label, ViewFamilyTypeId = request.SectionViewFamilyTypeId, Scale = request.SectionScale, Section = spec, AnnotationCropOffset = request.AnnotationCrop ? request.AnnotationCropOffset : 0 };
			ApplyTemplate(view, request.SectionTemplateId, snapshot, "Section");
			SetName(view, request.Naming.SectionNamePattern, tokens, request.Naming.SectionTypeAbbreviation, spec.Label);
			return view;
		}
		private static void ApplyTemplate(PlannedView view, long? templateId, ProjectSnapshot snapshot, string kind)
		{
			// With no template requested, the view keeps the request's scale and no template.
			if (!templateId.HasValue) return;
			ViewTemplateInfo template = FindTemplate(snapshot, templateId);
			// A template missing from the snapshot is a warning; the view proceeds without a
			// template.
			if (template == null) { view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.TemplateMissing, kind + " view template is missing from the project; the view is created without a template.")); return; }
			view.TemplateId = template.Id;
			// A template that sets the scale wins.
			if (template.ControlsScale && template.Scale > 0 && template.Scale != view.Scale) { view.Issues.Add(new PlanIssue(IssueSeverity.Info, IssueCode.TemplateOverridesScale, $"Template \"{template.Name}\" sets scale 1:{template.Scale}, overriding 1:{view.Scale}.")); view.Scale = template.Scale; }
		}
		/// <summary>
		/// Returns null both for a null id and for an id not found among the snapshot's templates.
		/// </summary>
		private static ViewTemplateInfo FindTemplate(ProjectSnapshot snapshot, long? id) => id.HasValue ? snapshot.ViewTemplates.FirstOrDefault(t => t.Id == id.Value) : null;
		private static void SetName(PlannedView view, string pattern, Dictionary<string, string> tokens, string abbreviation, string sectionLabel)
		{
			// Copying the tokens keeps ViewType and SectionLabel out of the shared dictionary used
			// by the other views.
			var all = new Dictionary<string, string>(tokens) { ["ViewType"] = abbreviation ?? string.Empty, ["SectionLabel"] = sectionLabel ?? string.Empty };
			// Sanitize returns true when it replaced characters; the cleaned name is used in
			// either case.
			string raw = NamingEngine.Expand(pattern, all); if (NamingEngine.Sanitize(raw, out string cleaned)) view.Issues.Add(new PlanIssue(IssueSeverity.Info, IssueCode.InvalidCharacters, "Characters Revit does not allow in view names were replaced: \"" + cleaned + "\"."));
			// Fallback example: abbreviation "SEC", value "W1", label "A" gives "SEC W1 A". A plan
			// view has a null label, so the trailing space is trimmed.
			if (string.IsNullOrWhiteSpace(cleaned)) { cleaned = $"{abbreviation} {tokens["ParameterValue"]} {sectionLabel}".Trim(); view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.EmptyName, "The naming pattern produced an empty name; using \"" + cleaned + "\".")); }
			// RequestedName keeps the planned name, while Name can later be changed by name
			// resolution.
			view.RequestedName = cleaned; view.Name = cleaned;
		}
		/// <summary>
		/// Each margin is taken off its own side of the title block outline.
		/// </summary>
		public static Rect2 UsableArea(Rect2 titleBlockOutline, LayoutOptions options) => titleBlockOutline.Deflate(options.MarginLeft, options.MarginTop, options.MarginRight, options.MarginBottom);
		/// <summary>
		/// A smaller-scale step is offered to the layout engine only with SmallerScaleThenNewSheet;
		/// otherwise it is null.
		/// </summary>
		public static LayoutSettings LayoutSettingsFor(DocumentationRequest request, Rect2 titleBlockOutline) => new LayoutSettings { Area = UsableArea(titleBlockOutline, request.Layout), Spacing = request.Layout.Spacing, TitleAllowance = request.Layout.TitleAllowance, NextSmallerScale = request.Layout.Overflow == OverflowStrategy.SmallerScaleThenNewSheet ? (int s) => ScaleCatalog.NextSmaller(s, request.IsMetric) : null };
		private static void LayoutValue(DocumentationRequest request, Rect2 outline, ValuePlan value)
		{
			// Views marked Skip, such as a plan without a level, take no sheet space.
			var active = value.Views.Where(v => v.Action != PlannedAction.Skip).ToList(); if (active.Count == 0) return;
			// The annotation crop offset becomes the paper margin reserved around each viewport.
			var items = active.Select(v => new LayoutItem { Key = v.Key, Role = v.Kind == PlannedViewKind.Plan ? LayoutRole.Plan : LayoutRole.Section, ModelWidth = v.ModelWidth, ModelHeight = v.ModelHeight, PreferredScale = v.Scale, PaperMargin = v.AnnotationCropOffset }).ToList();
			var sheets = ViewportLayoutEngine.Layout(items, LayoutSettingsFor(request, outline));
			// Sheet indexes are 1-based and are later used to pick letter suffixes.
			int index = 0;
			foreach (var sheet in sheets)
			{
				index++;
				var plannedSheet = new PlannedSheet { Index = index, Count = sheets.Count, TitleBlockTypeId = request.TitleBlockTypeId };
				foreach (var placement in sheet.Placements)
				{
					// Placements are matched back to views by key, so keys must be unique within a
					// value.
					var view = active.First(v => v.Key == placement.Key);
					// The view's scale is updated only when the engine reduced it to a different
					// scale.
					if (placement.ScaleReduced && placement.Scale != view.Scale) { view.Issues.Add(new PlanIssue(IssueSeverity.Info, IssueCode.ScaleReduced, $"Scale reduced from {ScaleCatalog.Label(view.Scale, request.IsMetric)} to {ScaleCatalog.Label(placement.Scale, request.IsMetric)} to fit the sheet.")); view.Scale = placement.Scale; }
					if (placement.Oversize) view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.ViewDoesNotFit, "The view is larger than the sheet's usable area even at the smallest allowed scale; it is centered on its own sheet."));
					plannedSheet.Placements.Add(new PlannedPlacement { ViewKey = placement.Key, CenterX = placement.CenterX, CenterY = placement.CenterY, Scale = placement.Scale, PaperWidth = placement.Width, PaperHeight = placement.Height });
				}
				value.Sheets.Add(plannedSheet);
			}
		}
		private static void AssignSheetNumbers(DocumentationPlan plan, ProjectSnapshot snapshot)
		{
			var request = plan.Request; var naming = request.Naming;
			// An invalid start leaves every sheet unnumbered; ValidateRequest has already reported
			// the error.
			if (!SheetNumbering.TryCreate(naming.SheetNumberPrefix, naming.SheetNumberStart, naming.SheetNumberSuffix, out var counter)) return;
			// Existing numbers are compared case-insensitively. Only IncrementNumber lets the
			// counter skip numbers already in use.
			var existing = new HashSet<string>(snapshot.ExistingSheetNumbers, StringComparer.OrdinalIgnoreCase); bool free = request.DuplicateSheetNumbers == DuplicateSheetNumberStrategy.IncrementNumber;
			foreach (var value in plan.ActiveValues)
			{
				// Values whose views were all skipped have no sheets and consume no number.
				if (value.Sheets.Count == 0) continue;
				// Sheet names add SheetCount to the view tokens; SheetIndex is set for each sheet
				// below.
				var tokens = new Dictionary<string, string> { ["ParameterName"] = request.Parameter?.Name ?? string.Empty, ["ParameterValue"] = value.Value, ["Level"] = value.LevelName ?? string.Empty, ["Sequence"] = value.Sequence.ToString(), ["Discipline"] = naming.Discipline ?? string.Empty, ["SubDiscipline"] = naming.SubDiscipline ?? string.Empty, ["SheetCount"] = value.Sheets.Count.ToString() };
				// Letter suffixes apply only with AlphaSuffix and more than one sheet; a single
				// sheet stays unlettered.
				bool lettered = naming.MultiSheetNumbering == MultiSheetNumbering.AlphaSuffix && value.Sheets.Count > 1;
				// Suffixes are SheetNumbering.Letter of 1 through the sheet count, one per sheet
				// index.
				var suffixes = lettered ? Enumerable.Range(1, value.Sheets.Count).Select(SheetNumbering.Letter).ToList() : new List<string> { string.Empty };
				// Lettered sheets share one number taken up front. previewed records the counter
				// before that take, so a skipped-over number can be reported.
				long previewed = counter.Peek; long first = lettered ? (free ? counter.TakeFree(existing, suffixes) : counter.Take()) : 0;
				foreach (var sheet in value.Sheets)
				{
					string suffix = lettered ? suffixes[sheet.Index - 1] : string.Empty;
					long candidate = lettered ? previewed : counter.Peek;
					// Unlettered sheets each take the next number (or the next free one under
					// IncrementNumber).
					long number = lettered ? first : free ? counter.TakeFree(existing, suffixes) : counter.Take();
					sheet.Number = counter.Format(number, suffix);
					// For example, if previewed is 101 and 101 is taken, the sheet gets 102 and an
					// Info issue naming both numbers.
					if (number != candidate) sheet.Issues.Add(new PlanIssue(IssueSeverity.Info, IssueCode.SheetNumberAdjusted, counter.Format(candidate, suffix) + " already exists; numbered " + sheet.Number + " instead."));
					// SheetIndex is overwritten for each sheet in the shared token dictionary.
					tokens["SheetIndex"] = sheet.Index.ToString();
					// Multi-sheet values append the suffix pattern, so sheets of one value can get
					// distinct names.
					string pattern = value.Sheets.Count > 1 ? naming.SheetNamePattern + naming.MultiSheetNameSuffix : naming.SheetNamePattern;
					// Unlike view names, replaced characters in sheet names raise no issue.
					string raw = NamingEngine.Expand(pattern, tokens); NamingEngine.Sanitize(raw, out string cleaned); sheet.Name = cleaned;
				}
			}
			// Sheet checks against the snapshot run only after every value has its numbers and
			// names.
			PlanValidator.ValidateSheets(plan, snapshot);
		}
	}
}
