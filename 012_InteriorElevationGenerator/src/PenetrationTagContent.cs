using System.Reflection;
using Autodesk.Revit.DB;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator;

/// <summary>
/// The built-in EZ VDC penetration tag: the family "EZ_VDC_Penetration_Tag" : "ID + Size" shipped in the
/// add-in's Resources folder, which shows an opening's Mark and the shared opening-size text.
/// </summary>
internal static class SelteLorPenetrationTagContent
{
    public const string FamilyName = "EZ_VDC_Penetration_Tag";
    public const string TypeName = "ID + Size";
    private const string SizeParameterName = "EZ Opening Size";

    /// <summary>The shared text parameter on generic models that the tag's size label reads.</summary>
    public static readonly Guid SizeParameterGuid = new("3ee9facc-7c1b-43af-9228-34f098bc5d51");

    /// <summary>Loads the tag family when the project lacks it and binds the size parameter to generic models.</summary>
    public static bool TryLoad(Document doc, out ElementId typeId, out string error)
    {
        typeId = ElementId.InvalidElementId;
        error = null!;
        FamilySymbol? symbol = Find(doc);
        if (symbol is null)
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                "Resources", FamilyName + ".rfa");
            if (!File.Exists(path) || !doc.LoadFamily(path, out Family _) || (symbol = Find(doc)) is null)
            {
                error = "The built-in EZ VDC tag could not be loaded from " + path + ".";
                return false;
            }
        }
        if (!BindSizeParameter(doc, out error)) return false;
        typeId = symbol.Id;
        return true;
    }

    private static FamilySymbol? Find(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.FamilyName == FamilyName && s.Name == TypeName);

    private static bool BindSizeParameter(Document doc, out string error)
    {
        error = null!;
        if (SharedParameterElement.Lookup(doc, SizeParameterGuid) is not null) return true;
        Autodesk.Revit.ApplicationServices.Application app = doc.Application;
        string original = app.SharedParametersFilename;
        string tempPath = Path.Combine(Path.GetTempPath(), $"SELTELOR_InteriorElevations_{Guid.NewGuid():N}.txt");
        try
        {
            File.WriteAllText(tempPath, string.Empty);
            app.SharedParametersFilename = tempPath;
            DefinitionGroup group = app.OpenSharedParameterFile().Groups.Create("EZ VDC");
            Definition definition = group.Definitions.Create(
                new ExternalDefinitionCreationOptions(SizeParameterName, SpecTypeId.String.Text) { GUID = SizeParameterGuid });
            CategorySet categories = app.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(doc, BuiltInCategory.OST_GenericModel));
            if (doc.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories), GroupTypeId.Data)) return true;
            error = "The EZ opening-size parameter could not be added to generic models.";
            return false;
        }
        finally
        {
            try { app.SharedParametersFilename = original ?? string.Empty; }
            catch (Exception ex) { Log.Warn("Could not restore the shared parameter file setting.", ex); }
            try { File.Delete(tempPath); } catch (IOException) { }
        }
    }
}

/// <summary>What the built-in tag shows, written onto the opening itself: its Mark and its size text.</summary>
internal static class NativePenetrationTagData
{
    /// <summary>
    /// Writes the size text, and the penetration id as Mark when the opening has none. Linked openings
    /// can't be written from the host.
    /// </summary>
    public static bool Prepare(Document doc, WallContent item, out string error)
    {
        error = null!;
        if (item.Source.IsLink)
        {
            error = "linked openings can't carry the built-in tag's text; choose a tag that reads the link's own parameters.";
            return false;
        }
        Parameter? size = item.Element.get_Parameter(SelteLorPenetrationTagContent.SizeParameterGuid);
        if (size is null || size.IsReadOnly)
        {
            error = "the opening has no writable EZ opening-size parameter.";
            return false;
        }
        string text;
        try { text = PenetrationSizeAnnotator.OpeningSize(item, doc.GetUnits()); }
        catch (InvalidOperationException ex) { error = ex.Message; return false; }
        if (size.AsString() != text) size.Set(text);
        Parameter? mark = item.Element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (mark is { IsReadOnly: false } && string.IsNullOrWhiteSpace(mark.AsString()) && !string.IsNullOrWhiteSpace(item.PenetrationId))
            mark.Set(item.PenetrationId);
        return true;
    }
}
