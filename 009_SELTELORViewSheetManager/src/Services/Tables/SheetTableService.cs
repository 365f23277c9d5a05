/*
 * Supplies the sheet table from every non-template ViewSheet in the document, with four fixed
 * columns: number, name, title block and placed-view count. Each column pairs a reader with an
 * optional writer that returns an error message, or null on success, and an optional lock that
 * returns a reason the cell cannot be edited. Title-block types are collected once when the fixed
 * columns are enumerated, and both the title-block choices and its writer use that list.
 * CoveredParameters names the built-in parameters that the number and name columns already show.
 */
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace SELTELOR.ViewSheetManager.Services.Tables
{
    /// <summary>
    /// The sheet-table data source: sheet number, sheet name, title block and the
    /// number of views placed on each sheet.
    /// </summary>
    public sealed class SheetTableService : TableService
    {
        protected override string UndoName { get { return "EZ View & Sheet Manager - Edit Sheets"; } }
        /// <summary>
        /// Matches the key of the Sheet Number column, so rows are identified by sheet number.
        /// </summary>
        protected override string UniqueKey { get { return "sheet.number"; } }

        /// <summary>
        /// Only descriptors carrying one of these two built-in ids start visible; this returns
        /// false for every other descriptor.
        /// </summary>
        protected override bool DefaultVisible(ParameterDescriptor d)
        {
            return d.BuiltInId == -1007404L
                || d.BuiltInId == -1006322L;
        }

        /// <summary>
        /// Templates are always excluded here, whatever includeTemplates says. ToList runs before
        /// the using block disposes the collector, so callers never enumerate a disposed collector.
        /// </summary>
        protected override IEnumerable<Element> Elements(Document doc, bool includeTemplates)
        {
            using (FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)))
                return collector.Cast<ViewSheet>().Where(s => !s.IsTemplate).ToList();
        }

        protected override IEnumerable<TableColumn> FixedColumns(Document doc)
        {
            List<FamilySymbol> titleBlocks;
            // FixedColumns is an iterator, so this query runs when enumeration begins rather than
            // when the method is called.
            using (FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks))
                titleBlocks = collector.Cast<FamilySymbol>().ToList();

            // The writer assigns the new number directly and returns null to report success.
            yield return new TableColumn(
                new ColumnInfo { Key = "sheet.number", Header = "Sheet Number", Width = 110 },
                (e, ctx) => ((ViewSheet)e).SheetNumber,
                (e, v, ctx) => { ((ViewSheet)e).SheetNumber = v; return null; });

            yield return new TableColumn(
                new ColumnInfo { Key = "sheet.name", Header = "Sheet Name", Width = 260 },
                (e, ctx) => ((Element)(ViewSheet)e).Name,
                (e, v, ctx) => { ((Element)(ViewSheet)e).Name = v; return null; });

            // The reader joins the labels of all title blocks on the sheet; a sheet with two would
            // read like "A : B, C : D". The choices are the sorted labels of every loaded
            // title-block type.
            yield return new TableColumn(
                new ColumnInfo
                {
                    Key = "sheet.titleblock",
                    Header = "Title Block",
                    Width = 220,
                    Choices = titleBlocks.Select(Label).OrderBy(n => n).ToList(),
                },
                (e, ctx) => string.Join(", ", ctx.TitleBlocksOn((ViewSheet)e).Select(t => Label(t.Symbol))),
                (e, v, ctx) =>
                {
                    // Matching uses the same Label format as the choices, trimmed and
                    // case-insensitive. Since Label never returns null, a null value matches
                    // nothing and falls through to the error below.
                    FamilySymbol chosen = titleBlocks.FirstOrDefault(s =>
                        string.Equals(Label(s), v == null ? null : v.Trim(), System.StringComparison.OrdinalIgnoreCase));
                    if (chosen == null)
                        return "Title block \"" + v + "\" is not loaded.";

                    IReadOnlyList<FamilyInstance> current = ctx.TitleBlocksOn((ViewSheet)e);
                    if (current.Count == 0)
                        return "This sheet has no title block to change.";

                    // Every title block on the sheet is switched to the chosen type, not just the
                    // first one.
                    foreach (FamilyInstance titleBlock in current)
                        titleBlock.ChangeTypeId(chosen.Id);
                    return null;
                },
                (e, ctx) => ctx.TitleBlocksOn((ViewSheet)e).Count == 0 ? "This sheet has no title block." : null);

            // Read-only column with no writer; the count comes from GetAllPlacedViews each time a
            // row is read.
            yield return new TableColumn(
                new ColumnInfo { Key = "sheet.views", Header = "Views", Width = 60 },
                (e, ctx) => ((ViewSheet)e).GetAllPlacedViews().Count.ToString());
        }

        /// <summary>
        /// Produces "Family : Type", for example family "A1" with type "Sheet" gives "A1 : Sheet".
        /// Choices, cell text and writer matching all depend on this one format.
        /// </summary>
        internal static string Label(FamilySymbol s)
        {
            return s.FamilyName + " : " + s.Name;
        }

        protected override ISet<BuiltInParameter> CoveredParameters { get; } = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.SHEET_NUMBER,
            BuiltInParameter.SHEET_NAME
        };
    }
}
