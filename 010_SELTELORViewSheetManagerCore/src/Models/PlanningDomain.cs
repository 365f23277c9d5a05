using System;
using System.Collections.Generic;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Geometry;

namespace SELTELOR.ViewSheetManager.Core.Models
{
    public sealed class PlanIssue
    {
        public IssueSeverity Severity { get; set; }
        public IssueCode Code { get; set; }
        public string Message { get; set; }

        public PlanIssue()
        {
        }

        public PlanIssue(IssueSeverity severity, IssueCode code, string message)
        {
            Severity = severity;
            Code = code;
            Message = message;
        }

        public override string ToString() => $"{Severity}: {Message}";
    }

    /// <summary>
    /// Geometric specification of a section cutting plane. World-aligned only in
    /// the MVP (report 1 sec. 9.1): walls and framing run at 0/90 degrees and most
    /// foundations are axis-aligned boxes, so the automatic section is always
    /// perpendicular to the chosen world axis.
    /// <para>
    /// <c>Right</c> is the cut's horizontal unit axis in plan (XY).
    /// </para>
    /// </summary>
    public sealed class SectionSpec
    {
        public string Label { get; set; }
        public string Description { get; set; }

        /// <summary>Point on the plane in plan (XY).</summary>
        public Vec2 Origin { get; set; }

        /// <summary>Unit horizontal axis in plan — the section's transverse (“right”) unit.</summary>
        public Vec2 Right { get; set; }

        /// <summary>Half the cut's width along <see cref="Right"/>.</summary>
        public double HalfWidth { get; set; }
        public double MinZ { get; set; }
        public double MaxZ { get; set; }

        /// <summary>View depth beyond the cutting plane.</summary>
        public double FarDepth { get; set; }

        /// <summary>Horizontal direction pointing toward the expected viewer
        /// (perpendicular to <see cref="Right"/>, rotated a quarter turn).</summary>
        public Vec2 TowardViewer => new Vec2(Right.Y, -Right.X);

        /// <summary>Model width the section viewport shows.</summary>
        public double ModelWidth => 2.0 * HalfWidth;

        /// <summary>Model height the section viewport shows.</summary>
        public double ModelHeight => MaxZ - MinZ;
    }

    /// <summary>
    /// One planned plan or section view. Everything the orchestrator and builder
    /// need later (spec 7–9): never only a name or a bare id.
    /// </summary>
    public sealed class PlannedView
    {
        /// <summary>
        /// A new GUID in "N" form, 32 hex digits with no dashes, so each planned view has a
        /// distinct key by default.
        /// </summary>
        public string Key { get; set; } = Guid.NewGuid().ToString("N");
        public PlannedAction Action { get; set; } = PlannedAction.Create;
        public PlannedViewKind Kind { get; set; }

        /// <summary>Name produced by the naming patterns (spec 15), or resolved
        /// by duplicate-name policy 11.4 before orchestration (decision 13.10).</summary>
        public string Name { get; set; }

        /// <summary>Name before any duplicate-name change — the original evidence.</summary>
        public string RequestedName { get; set; }

        /// <summary>Section label letter; empty for plan views.</summary>
        public string SectionLabel { get; set; }

        /// <summary>Explicit view scale (1:Scale).</summary>
        public int Scale { get; set; }

        public long ViewFamilyTypeId { get; set; }

        /// <summary>Applied last after configuration (spec 22); null = no template.</summary>
        public long? TemplateId { get; set; }

        public List<PlanIssue> Issues { get; } = new List<PlanIssue>();

        /// <summary>Level of the view; null when unresolved.</summary>
        public long? LevelId { get; set; }

        /// <summary>
        /// Model box the plan view represents, in feet.
        /// </summary>
        public Box3 PlanCrop { get; set; }

        public List<Vec2> PlanCropOutline { get; set; }
        public double AnnotationCropOffset { get; set; }

        /// <summary>Plan-view cut plane absolute elevation (feet), or null when unresolved.</summary>
        public double? PlanBottomElevation { get; set; }

        /// <summary>Cut specification for sections; null for plan views.</summary>
        public SectionSpec Section { get; set; }

        /// <summary>Model extent the viewport shows: the crop for a plan, the cut for a section.</summary>
        public double ModelWidth
        {
            get
            {
                // A view missing its crop or section reports 0, which the layout treats as a
                // viewport made only of margins.
                return (Kind == PlannedViewKind.Plan)
                    ? (PlanCrop == null ? 0.0 : PlanCrop.SizeX)
                    : (Section == null ? 0.0 : Section.ModelWidth);
            }
        }

        public double ModelHeight
        {
            get
            {
                return (Kind == PlannedViewKind.Plan)
                    ? (PlanCrop == null ? 0.0 : PlanCrop.SizeY)
                    : (Section == null ? 0.0 : Section.ModelHeight);
            }
        }

        public string KindLabel => Kind == PlannedViewKind.Plan ? "Plan" : "Section " + SectionLabel;
    }

    /// <summary>View centre and paper size on a sheet.</summary>
    public sealed class PlannedPlacement
    {
        public string ViewKey { get; set; }

        /// <summary>Centre X on the sheet.</summary>
        public double CenterX { get; set; }

        /// <summary>Centre Y on the sheet.</summary>
        public double CenterY { get; set; }

        public int Scale { get; set; }

        /// <summary>Viewport width/height on paper (spec 12, report 6.1).</summary>
        public double PaperWidth { get; set; }

        public double PaperHeight { get; set; }
    }

    /// <summary>A planned sheet with ordered plan viewports first (spec 13).</summary>
    public sealed class PlannedSheet
    {
        /// <summary>
        /// Keyed the same way as PlannedView, with a new GUID per instance.
        /// </summary>
        public string Key { get; set; } = Guid.NewGuid().ToString("N");
        public PlannedAction Action { get; set; } = PlannedAction.Create;
        public string Number { get; set; }

        /// <summary>Sheet name from the naming pattern (spec 15). Sheet names may
        /// repeat in a Revit document; if a caller requires unique names, resolve
        /// duplicates explicitly as section 11.4 does for view names.</summary>
        public string Name { get; set; }

        /// <summary>Index of this sheet among the value's sheets, 1-based.</summary>
        public int Index { get; set; }

        /// <summary>Total sheets this value's documentation occupies.</summary>
        public int Count { get; set; }

        public long? TitleBlockTypeId { get; set; }
        public List<PlannedPlacement> Placements { get; } = new List<PlannedPlacement>();
        public List<PlanIssue> Issues { get; } = new List<PlanIssue>();
    }

    /// <summary>
    /// The complete plan for one parameter value (spec 9.2): its views and sheets,
    /// and the issues found while planning them.
    /// </summary>
    public sealed class ValuePlan
    {
        public string Value { get; set; }
        public int Sequence { get; set; }
        public int ElementCount { get; set; }
        public List<long> ElementIds { get; set; } = new List<long>();
        /// <summary>
        /// Unlike ValueGroup.CategoryCounts, this dictionary uses the default comparer.
        /// </summary>
        public Dictionary<string, int> CategoryCounts { get; set; } =
            new Dictionary<string, int>();

        /// <summary>Dominant level display name, for explanation outside Core.</summary>
        public string LevelName { get; set; }

        public LevelSource LevelSource { get; set; }
        public List<PlannedView> Views { get; } = new List<PlannedView>();
        public List<PlannedSheet> Sheets { get; } = new List<PlannedSheet>();
        public List<PlanIssue> Issues { get; } = new List<PlanIssue>();

        /// <summary>Skipped values are visible and never builder input (section 12).</summary>
        public bool IsSkipped => Issues.Any(i => i.Severity == IssueSeverity.Error);

        /// <summary>
        /// Value issues come first, then view issues, then sheet issues.
        /// </summary>
        public IEnumerable<PlanIssue> AllIssues =>
            Issues.Concat(Views.SelectMany(v => v.Issues)).Concat(Sheets.SelectMany(s => s.Issues));
    }
}
