/*
 * Keeps eight shared parameters with fixed GUIDs bound to the Generic Model category as instance
 * parameters, and writes values into them. EnsureBound returns at once when every definition is
 * already bound. Otherwise it points the application at a private shared parameter file, finds or
 * creates the group and definitions, binds the missing ones, and restores the user's setting in
 * finally. Binding changes the document, so it needs an open transaction. The Set overloads write
 * only when the element carries the parameter with the matching storage type and skip silently
 * otherwise.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Fireproofing.Logging;

namespace Fireproofing.Services
{
    /// <summary>
    /// Shared parameters written onto every generated fireproofing shape so a scheduler can use the model
    /// directly: thickness, profile, source, areas and volume.
    /// The parameters are bound once per model as Generic Model instance parameters.
    /// </summary>
    public static class FireproofParameters
    {
        const string GroupName = "EZ Fireproofing";

        /// <summary>
        /// Values on existing shapes are found through these GUIDs; changing one makes EnsureBound
        /// bind a new parameter next to the old one.
        /// </summary>
        public static readonly Guid Thickness = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E01");
        public static readonly Guid Rating = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E02");
        public static readonly Guid Profile = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E03");
        public static readonly Guid Section = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E04");
        public static readonly Guid Level = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E05");
        public static readonly Guid Source = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E06");
        public static readonly Guid Area = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E07");
        public static readonly Guid Volume = new Guid("B1D0F3A2-1C4E-4F7A-9E21-6A3B5C7D8E08");

        /// <summary>
        /// Builds a new array on each access, and EnsureBound reads it twice. Length, area and
        /// volume specs hold Revit internal units; the rest are text.
        /// </summary>
        static (string Name, Guid Guid, ForgeTypeId Type, string Description)[] Definitions => new[]
        {
            ("EZ FP Thickness", Thickness, SpecTypeId.Length, "Fireproofing thickness."),
            ("EZ FP Rating", Rating, SpecTypeId.String.Text, "Fire rating the thickness was chosen for."),
            ("EZ FP Profile", Profile, SpecTypeId.String.Text, "Contour (spray) or Box (board)."),
            ("EZ FP Section", Section, SpecTypeId.String.Text, "Section (type name) of the steel member."),
            ("EZ FP Level", Level, SpecTypeId.String.Text, "Level of the steel member."),
            ("EZ FP Source", Source, SpecTypeId.String.Text, "Model and element id of the steel member."),
            ("EZ FP Area", Area, SpecTypeId.Area, "Covered area: steel surface for Contour, box faces for Box."),
            ("EZ FP Volume", Volume, SpecTypeId.Volume, "Fireproofing volume, steel excluded."),
        };

        public static void EnsureBound(Document doc)
        {
            var generic = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
            // This fast path leaves the application's shared parameter file setting untouched when
            // nothing is missing.
            if (Definitions.All(d => IsBound(doc, d.Guid, generic))) return;

            var app = doc.Application;
            // The setting is session-wide, so it is kept here and put back in finally.
            var original = app.SharedParametersFilename;
            var path = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "SELTELOR", "Fireproofing", "EZFireproofing_SharedParameters.txt");
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // OpenSharedParameterFile needs an existing file, so an empty one is created on
                // first use.
                if (!System.IO.File.Exists(path)) System.IO.File.WriteAllText(path, string.Empty);
                app.SharedParametersFilename = path;
                var file = app.OpenSharedParameterFile();

                // The indexer returns null when the group is absent, which triggers its creation.
                var group = file.Groups[GroupName] ?? file.Groups.Create(GroupName);

                var categories = app.Create.NewCategorySet();
                categories.Insert(generic);

                foreach (var (name, guid, type, description) in Definitions)
                {
                    // In a partly bound model, only the missing parameters are added.
                    if (IsBound(doc, guid, generic)) continue;
                    // Reuse an existing definition of this name rather than colliding.
                    var definition = group.Definitions[name] as ExternalDefinition
                                     ?? (ExternalDefinition)group.Definitions.Create(
                                         new ExternalDefinitionCreationOptions(name, type)
                                         {
                                             GUID = guid,
                                             Description = description,
                                             UserModifiable = false,
                                         });
                    // Each binding covers the Generic Model category only.
                    var binding = app.Create.NewInstanceBinding(categories);
                    // Insert adds the parameter; re-inserting an existing binding is what pushes it under the
                    // Generic Model category's "Data" grouping.
                    if (!doc.ParameterBindings.Insert(definition, binding, GroupTypeId.Data))
                        doc.ParameterBindings.ReInsert(definition, binding, GroupTypeId.Data);
                }
            }
            finally
            {
                // Runs even when binding failed; a null original becomes an empty string, and a
                // failure here is only logged so it does not replace the first exception.
                try { app.SharedParametersFilename = original ?? string.Empty; }
                catch (Exception ex) { Log.Warn("The shared parameter file setting could not be restored.", ex); }
            }
        }

        /// <summary>
        /// True only when a shared parameter element with this GUID exists, its binding is an
        /// instance binding, and that binding includes the category; a type binding or another
        /// category counts as unbound.
        /// </summary>
        static bool IsBound(Document doc, Guid guid, Category category)
        {
            var element = SharedParameterElement.Lookup(doc, guid);
            return element != null
                   && doc.ParameterBindings[element.GetDefinition()] is InstanceBinding b
                   && b.Categories.Contains(category);
        }

        /// <summary>Writes a text parameter if the element carries it.</summary>
        public static void Set(Element element, Guid guid, string value)
        {
            // A null value is written as an empty string.
            var p = element.get_Parameter(guid);
            if (p != null && p.StorageType == StorageType.String) p.Set(value ?? string.Empty);
        }

        public static void Set(Element element, Guid guid, double value)
        {
            // Parameter.Set takes Revit internal units, so a Length parameter expects feet, not
            // MemberSpec's inches.
            var p = element.get_Parameter(guid);
            if (p != null && p.StorageType == StorageType.Double) p.Set(value);
        }
    }
}
