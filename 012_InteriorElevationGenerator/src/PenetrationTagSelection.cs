/*
 * Chooses the tag type used for penetration openings and reports whether it needs native data or
 * why none could be used. An explicitly chosen type wins. Without one, the bundled tag is loaded
 * when the option asks for it. Generic Models otherwise use the document's default Generic Model
 * tag type, falling back to the bundled tag when there is none. Any other case returns a result
 * with no type and no error.
 */
using Autodesk.Revit.DB;

namespace InteriorElevationGenerator
{
    internal sealed class PenetrationTagSelection
    {
        /// <summary>
        /// InvalidElementId here means no tag type was chosen.
        /// </summary>
        internal ElementId TypeId { get; private set; } = ElementId.InvalidElementId;
        internal bool NeedsNativeData { get; private set; }
        /// <summary>
        /// Null unless selection or loading failed.
        /// </summary>
        internal string Error { get; private set; }

        internal static PenetrationTagSelection Resolve(Document doc, GeneratorOptions options,
                                                        BuiltInCategory category)
        {
            var result = new PenetrationTagSelection();
            ElementId selected = options.PenetrationTagTypeId;
            bool hasSelectedType = selected != null && selected != ElementId.InvalidElementId;
            if (!hasSelectedType && options.UseSelteLorPenetrationTag)
                return LoadBundled(doc, category);
            if (!hasSelectedType && category == BuiltInCategory.OST_GenericModel)
            {
                // The document's default type for Generic Model tags; if that is not a family
                // symbol, the bundled tag is loaded instead.
                selected = doc.GetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_GenericModelTags));
                if (!(doc.GetElement(selected) is FamilySymbol))
                    return LoadBundled(doc, category);
                hasSelectedType = true;
            }
            // No type and no error: the caller gets nothing to tag with.
            if (!hasSelectedType) return result;

            var type = doc.GetElement(selected) as FamilySymbol;
            // Rejects ids that do not resolve to a family symbol in a tag category.
            if (type?.Category == null || !type.Category.IsTagCategory)
            {
                result.Error = "The selected EZ penetration tag type is missing or is not a native tag family.";
                return result;
            }

            result.TypeId = selected;
            // True only for an exact, case-sensitive match of both family name and type name.
            result.NeedsNativeData = type.FamilyName == "EZ_VDC_Penetration_Tag" && type.Name == "ID + Size";
            return result;
        }

        private static PenetrationTagSelection LoadBundled(Document doc, BuiltInCategory category)
        {
            var result = new PenetrationTagSelection();
            // The bundled tag is offered only for Generic Models.
            if (category != BuiltInCategory.OST_GenericModel)
            {
                result.Error = "The built-in EZ VDC tag supports Generic Models. " +
                               "Choose a compatible custom tag for this opening category.";
                return result;
            }
            string error;
            // On success the loaded type always needs native data.
            if (!SelteLorPenetrationTagContent.TryLoad(doc, out ElementId type, out error))
                result.Error = error;
            else
            {
                result.TypeId = type;
                result.NeedsNativeData = true;
            }
            return result;
        }
    }
}
