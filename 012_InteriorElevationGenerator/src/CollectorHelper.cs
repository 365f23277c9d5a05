/*
 * Builds the element lists that the configuration window and the room picker offer: title block
 * types, placed rooms, view templates, loaded links and tag types. Each query runs a new collector
 * on the document it is given. Most lists are sorted, types by family name and then type name,
 * rooms by number and links by name. Both tag queries draw on one shared source of tag-category
 * family types.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace InteriorElevationGenerator;

/// <summary>What the configuration window and the room picker choose from.</summary>
internal static class CollectorHelper
{
    /// <summary>
    /// These are the two tag categories that GetPenetrationTagTypes keeps. Their types are the ones
    /// offered for labelling penetrations.
    /// </summary>
    private static readonly BuiltInCategory[] PenetrationTagCategories =
        { BuiltInCategory.OST_GenericModelTags, BuiltInCategory.OST_MultiCategoryTags };

    /// <summary>
    /// Only title block types are listed, not placed title blocks. They are ordered by family name
    /// and then by type name.
    /// </summary>
    public static List<FamilySymbol> GetTitleBlocks(Document doc) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
            .OfType<FamilySymbol>().OrderBy(s => s.FamilyName).ThenBy(s => s.Name).ToList();

    /// <summary>Placed and enclosed rooms (a location and an area), by number.</summary>
    public static List<Room> GetValidRooms(Document doc) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
            .OfType<Room>().Where(r => r.Location != null && r.Area > 0).OrderBy(r => r.Number).ToList();

    /// <summary>
    /// Templates are returned in the order the collector gives them, with no sorting.
    /// </summary>
    public static List<View> GetViewTemplates(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();

    /// <summary>
    /// A link whose GetLinkDocument returns null, meaning it is not loaded, is left out of the
    /// list.
    /// </summary>
    public static List<RevitLinkInstance> GetLoadedRevitLinks(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .Where(l => l.GetLinkDocument() != null).OrderBy(l => l.Name).ToList();

    /// <summary>Loaded tag types by their tag category.</summary>
    public static Dictionary<BuiltInCategory, List<FamilySymbol>> GetTagTypes(Document doc) =>
        TagSymbols(doc).GroupBy(s => (BuiltInCategory)s.Category.Id.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.FamilyName).ThenBy(s => s.Name).ToList());

    /// <summary>Tags that can label the penetrations (generic models): generic model and multi-category tags.</summary>
    public static List<FamilySymbol> GetPenetrationTagTypes(Document doc) =>
        TagSymbols(doc).Where(s => PenetrationTagCategories.Contains((BuiltInCategory)s.Category.Id.Value)).ToList();

    /// <summary>
    /// Family types with no category are dropped before IsTagCategory is read. Each tag query then
    /// filters or groups these by the category's built-in id.
    /// </summary>
    private static IEnumerable<FamilySymbol> TagSymbols(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.Category != null && s.Category.IsTagCategory);
}
