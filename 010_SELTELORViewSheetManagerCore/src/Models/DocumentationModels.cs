using System;
using System.Collections.Generic;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Geometry;

namespace SELTELOR.ViewSheetManager.Core.Models
{
    /// <summary>Parameter analysis input (steps 3–4 of the MVP).</summary>
    public sealed class AnalysisRequest
    {
        /// <summary>
        /// Identifies the document being inspected: equal keys MUST mean the same
        /// document, while any distinct document must get a distinct key. <c>null</c>
        /// (the default, the MVP's single-document invocation) means the current
        /// document. The Revit shell derives this from the active document's stable
        /// identity, so the orchestrator can reject a request aimed at the wrong —
        /// possibly since-closed — document before reading any of its data.
        /// </summary>
        public string DocumentKey { get; set; }
        /// <summary>
        /// An empty list by default, never null.
        /// </summary>
        public IReadOnlyList<long> CategoryIds { get; set; } = Array.Empty<long>();
        public ParameterDescriptor Parameter { get; set; }
    }

    /// <summary>Distinct elements of one parameter value on one level.</summary>
    public sealed class LevelCount
    {
        public long LevelId { get; set; }
        public string LevelName { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Elements with the same parameter value.
    /// </summary>
    public sealed class ValueGroup
    {
        public string Value { get; set; }
        public List<long> ElementIds { get; set; } = new List<long>();
        /// <summary>
        /// Category names are compared ordinally, so different case gives different keys.
        /// </summary>
        public Dictionary<string, int> CategoryCounts { get; set; } =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public List<LevelCount> Levels { get; set; } = new List<LevelCount>();
        public int UndeterminedLevelCount { get; set; }

        /// <summary>Number of those elements whose level came from a viable local
        /// surrogate rather than their own reference (spec 7.1 rung 2).</summary>
        public int LevelsFromGeometry { get; set; }

        /// <summary>
        /// Counted from ElementIds, so duplicate ids in that list are counted twice.
        /// </summary>
        public int ElementCount => ElementIds.Count;

        /// <summary>Level holding most of this value's elements (ties → by level name).</summary>
        public LevelCount DominantLevel => Levels
            .OrderByDescending(l => l.Count)
            .ThenBy(l => l.LevelName)
            .FirstOrDefault();
    }

    /// <summary>Analysis outcome, consumed by the UI selection and then plan building.</summary>
    public sealed class AnalysisResult
    {
        /// <summary>Key of the document the analysis ran against; planning must be
        /// rejected against any other document (orchestrator; spec 32/40).</summary>
        public string DocumentKey { get; set; }
        public ParameterDescriptor Parameter { get; set; }
        public List<ValueGroup> Groups { get; set; } = new List<ValueGroup>();
        public int ElementsScanned { get; set; }
        public int ElementsWithoutParameter { get; set; }
        public int ElementsWithEmptyValue { get; set; }
        public TimeSpan Duration { get; set; }
    }

    /// <summary>Naming of generated views and sheets (spec 15).</summary>
    public sealed class NamingOptions
    {
        /// <summary>
        /// {ParameterValue:upper} is a token with a format modifier; the sheet name pattern uses
        /// the same form.
        /// </summary>
        public string PlanNamePattern { get; set; } = "{Level} - {ViewType} - {ParameterValue:upper}";
        public string SectionNamePattern { get; set; } = "{Level} - {ViewType} - {ParameterValue:upper} - {SectionLabel}";
        public string PlanTypeAbbreviation { get; set; } = "PLAN VIEW";
        public string SectionTypeAbbreviation { get; set; } = "SECTION VIEW";
        public string SheetNumberPrefix { get; set; } = "S-";
        /// <summary>
        /// The start number is a string, so prefix, digits and suffix join as text.
        /// </summary>
        public string SheetNumberStart { get; set; } = "201";
        public string SheetNumberSuffix { get; set; } = "";
        public string SheetNamePattern { get; set; } = "FOUNDATION {ParameterValue:upper}";

        /// <summary>
        /// Appended to the sheet NAME when a value splits onto several sheets and the
        /// pattern has no <c>{SheetIndex}</c> token (report 6.4); tokens resolve inside it.
        /// </summary>
        public string MultiSheetNameSuffix { get; set; } = " - SHEET {SheetIndex} OF {SheetCount}";

        public MultiSheetNumbering MultiSheetNumbering { get; set; } =
            MultiSheetNumbering.IncrementNumber;
        public string Discipline { get; set; } = "Structural";
        public string SubDiscipline { get; set; } = "";
    }

    /// <summary>Automatic layout options (spec 12).</summary>
    public sealed class LayoutOptions
    {
        /// <summary>
        /// Margins default to 1 inch on the left, top and bottom and 4 inches on the right,
        /// assuming units in feet as elsewhere in this model.
        /// </summary>
        public double MarginLeft { get; set; } = 0.08333333333333333;
        public double MarginRight { get; set; } = 0.3333333333333333;
        public double MarginTop { get; set; } = 0.08333333333333333;
        public double MarginBottom { get; set; } = 0.08333333333333333;
        /// <summary>
        /// 0.0625 feet is 3/4 inch between viewports; the title allowance is 1/2 inch.
        /// </summary>
        public double Spacing { get; set; } = 0.0625;
        public double TitleAllowance { get; set; } = 0.041666666666666664;
        public OverflowStrategy Overflow { get; set; } = OverflowStrategy.NewSheet;
    }

    /// <summary>Complete request for the documentation builder.</summary>
    public sealed class DocumentationRequest
    {
        /// <summary>
        /// Identifies the document the user analysed ON THE SCREEN: equal keys MUST
        /// mean the same document, while any distinct document must get a distinct
        /// key, or planning is rejected (orchestrator; spec 32/40). The Revit shell
        /// derives this from the active document's stable identity. Kept in the
        /// orchestrator's own hands through the whole flow -- it is deliberately NOT
        /// part of the view-builder seam (report 3 sec. 3.1/3.2).
        /// </summary>
        public string DocumentKey { get; set; }
        public IReadOnlyList<ValueGroup> Values { get; set; } = Array.Empty<ValueGroup>();
        public ParameterDescriptor Parameter { get; set; }
        public DocumentationPresetKind Preset { get; set; } = DocumentationPresetKind.Foundation;
        public GenericViewSet GenericViews { get; set; } = GenericViewSet.PlanAndTwoSections;
        /// <summary>False produces documentation views only, with no sheet (spec 13).</summary>
        public bool CreateSheets { get; set; } = true;
        public bool IsMetric { get; set; }
        /// <summary>
        /// The scale denominators mean 1:50 for plans and 1:20 for sections.
        /// </summary>
        public int PlanScale { get; set; } = 50;
        public int SectionScale { get; set; } = 20;
        public double CropPadding { get; set; } = 0.5;

        /// <summary>Expand each view's crop box by the same horizontal offset as
        /// the Annotation Crop Region.</summary>
        public bool AnnotationCrop { get; set; } = true;

        /// <summary>
        /// 0.010416… feet is 1/8 inch.
        /// </summary>
        public double AnnotationCropOffset { get; set; } =
            0.010416666666666666;
        public long PlanViewFamilyTypeId { get; set; }
        public long? PlanTemplateId { get; set; }
        public long SectionViewFamilyTypeId { get; set; }
        public long? SectionTemplateId { get; set; }
        public long? TitleBlockTypeId { get; set; }
        public NamingOptions Naming { get; set; } = new NamingOptions();
        public LayoutOptions Layout { get; set; } = new LayoutOptions();
        public DuplicateViewNameStrategy DuplicateViewNames { get; set; } =
            DuplicateViewNameStrategy.RenameAutomatically;
        public DuplicateSheetNumberStrategy DuplicateSheetNumbers { get; set; } =
            DuplicateSheetNumberStrategy.IncrementNumber;
    }
}
