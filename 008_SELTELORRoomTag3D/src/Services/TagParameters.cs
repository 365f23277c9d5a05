using Autodesk.Revit.DB;
using SELTELOR.RoomTag3D.Infrastructure;

namespace SELTELOR.RoomTag3D.Services;

/// <summary>
/// The text parameters the add-in writes are added to the project on first use and, when an
/// already-present one is missing a category the command needs, that category is added to its
/// existing binding. The shared parameter definition file is a temp file that is deleted right after
/// the definitions are created.
/// </summary>
internal static class TagParameters
{
    /// <summary>Holds the key that identifies the room each tag was generated from.</summary>
    public const string SourceParameter = "EZ Room Source";

    /// <summary>
    /// Name of the definition group created in the temporary shared parameter file; each Create
    /// call starts from an empty file, so the group never already exists there.
    /// </summary>
    private const string GroupName = "EZ 3D Room Tag";

    private const string InvalidChars = "\\:{}[]|;<>?`~";

    /// <summary>The text parameter name that carries a room parameter's value, without characters that are invalid in names.</summary>
    public static string RoomDataName(string roomParameter)
    {
        // A null parameter name becomes empty, giving "Room " trimmed input only; e.g. "Area [m2]"
        // becomes "Room Area m2".
        string cleaned = new string((roomParameter ?? string.Empty)
            .Where(c => InvalidChars.IndexOf(c) < 0)
            .ToArray()).Trim();
        return "Room " + cleaned;
    }

    /// <summary>
    /// Ensures the named parameters exist and are bound to instances of the category.
    /// </summary>
    public static void Ensure(Document doc, Category category, IEnumerable<string> names)
    {
        // Keyed by definition name with ordinal comparison, so names differing only in case count
        // as different parameters.
        var existing = new Dictionary<string, (Definition Definition, ElementBinding Binding)>(
            StringComparer.Ordinal);
        DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
            // Only element bindings can take extra categories, so other binding kinds are skipped
            // and treated as missing.
            if (iterator.Key is Definition definition && iterator.Current is ElementBinding elementBinding)
                existing[definition.Name] = (definition, elementBinding);
        }

        var missing = new List<string>();
        // Duplicate names are collapsed so a parameter is neither created nor extended twice in
        // one call.
        foreach (var name in names.Distinct(StringComparer.Ordinal))
        {
            if (!existing.TryGetValue(name, out var slot))
            {
                missing.Add(name);
                continue;
            }

            // An existing binding gets the missing category added in place.
            if (!slot.Binding.Categories.Contains(category))
            {
                // Revit rejects inserting a category that cannot hold bound parameters, so this
                // fails early with a message the user can act on.
                if (!category.AllowsBoundParameters)
                    throw new InvalidOperationException(
                        $"Parameter '{name}' is bound to another category that cannot be extended; delete the " +
                        $"parameter and run again.");

                slot.Binding.Categories.Insert(category);
                // Changing the category set in place is not enough; ReInsert writes the changed
                // binding back to the document.
                doc.ParameterBindings.ReInsert(slot.Definition, slot.Binding);
                Log.Info($"Parameter '{name}' now also applies to {category.Name}.");
            }
        }

        if (missing.Count > 0)
            Create(doc, category, missing);
    }

    /// <summary>Sets a text parameter by name; a missing, read-only or non-text parameter is left untouched.</summary>
    public static void SetText(Element element, string parameterName, string value)
    {
        Parameter? parameter = element.LookupParameter(parameterName);
        // Parameters that cannot hold text are skipped silently rather than throwing, so one odd
        // element does not stop a run.
        if (parameter is not null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
            parameter.Set(value ?? string.Empty);
    }

    /// <summary>Reads a text parameter by name; returns the empty string when absent.</summary>
    public static string GetText(Element element, string parameterName)
    {
        return element.LookupParameter(parameterName)?.AsString() ?? string.Empty;
    }

    private static void Create(Document doc, Category category, IList<string> names)
    {
        Autodesk.Revit.ApplicationServices.Application app = doc.Application;
        // The user's shared parameter file setting is remembered so the finally block can restore
        // it.
        string original = app.SharedParametersFilename;
        string tempPath = Path.Combine(Path.GetTempPath(), $"SELTELOR_RoomTag3D_{Guid.NewGuid():N}.txt");
        try
        {
            // OpenSharedParameterFile needs an existing file; an empty one gives a fresh
            // definition file with no groups.
            File.WriteAllText(tempPath, string.Empty);
            app.SharedParametersFilename = tempPath;
            DefinitionFile file = app.OpenSharedParameterFile();
            DefinitionGroup group = file.Groups.Create(GroupName);
            foreach (var name in names)
            {
                // Every definition is a text parameter, which matches the String storage SetText
                // requires.
                var options = new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)
                {
                    // Stable across machines, so a shared project keeps the same definition.
                    GUID = StableGuid(name),
                    Description = "Written by EZ 3D Room Tag."
                };
                Definition definition = group.Definitions.Create(options);

                var categories = app.Create.NewCategorySet();
                categories.Insert(category);
                var binding = app.Create.NewInstanceBinding(categories);
                doc.ParameterBindings.Insert(definition, binding, GroupTypeId.Data);
                Log.Info($"Created parameter '{name}' on {category.Name}.");
            }
        }
        finally
        {
            // Never leave the app pointing at a temp file or litter the temp folder.
            try { app.SharedParametersFilename = original ?? string.Empty; }
            catch (Exception ex) { Log.Warn("Could not restore the shared parameter file setting.", ex); }
            // Only IO failures are ignored here; the file is already unused once the setting is
            // restored.
            try { File.Delete(tempPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The same name always yields the same GUID, on any machine, because the hash input depends
    /// only on the name.
    /// </summary>
    private static Guid StableGuid(string name)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("SELTELOR.RoomTag3D:" + name));
        // MD5 yields 16 bytes, exactly the length the Guid byte constructor requires.
        return new Guid(bytes);
    }
}
