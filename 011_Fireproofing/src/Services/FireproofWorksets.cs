/*
 * Checks a workset choice before shapes are made, then applies it to each element. Validate
 * accepts no choice at all. Otherwise it requires a workshared host and exactly one of an existing
 * workset or a new name, and checks the name's characters and uniqueness or the workset's presence
 * and kind. Each failure throws ArgumentException with a message meant for the user. Assign sets
 * the element's workset parameter and confirms the element really moved, throwing
 * InvalidOperationException otherwise.
 */
using System;
using Autodesk.Revit.DB;

namespace Fireproofing.Services
{
    /// <summary>
    /// Resolves the workset a fireproofing shape belongs to: an existing host-model workset or a new one.
    /// </summary>
    public static class FireproofWorksets
    {
        /// <summary>
        /// Characters rejected in new workset names, matching the list in the error message below.
        /// </summary>
        static readonly char[] ProhibitedNameCharacters = "{}[]|;<>?`~".ToCharArray();

        public static void Validate(Document host, WorksetId? existing, string? newName)
        {
            // Both null means the shapes stay on the default workset and nothing needs checking.
            if (existing == null && newName == null) return;
            if (!host.IsWorkshared)
            {
                throw new ArgumentException("The host model must have worksharing enabled to assign fireproofing to a workset.");
            }

            if (existing != null && newName != null)
                throw new ArgumentException("Choose an existing workset or create a new one.");

            if (newName != null)
            {
                if (string.IsNullOrWhiteSpace(newName))
                    throw new ArgumentException("Enter a name for the new fireproofing workset.");
                if (newName.IndexOfAny(ProhibitedNameCharacters) >= 0)
                    throw new ArgumentException("Workset names cannot contain these characters: { } [ ] | ; < > ? ` ~");
                // Uniqueness is tested on the trimmed name, so " Fire " conflicts with an existing
                // "Fire".
                if (!WorksetTable.IsWorksetNameUnique(host, newName.Trim()))
                    throw new ArgumentException("A host workset with that name already exists. Select it from the list.");
            }
            else
            {
                // Also fails when GetWorkset returns null or a workset of any kind other than a
                // user workset.
                if (existing == null || existing == WorksetId.InvalidWorksetId ||
                    host.GetWorksetTable().GetWorkset(existing) is not { Kind: WorksetKind.UserWorkset })
                    throw new ArgumentException("The selected fireproofing workset no longer exists in the host model. Select another workset.");
            }
        }

        public static void Assign(Element element, WorksetId? workset)
        {
            // Null is a no-op, matching Validate's "no choice" case.
            if (workset == null) return;
            var parameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            // The final WorksetId comparison catches a Set that reports success without moving the
            // element.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Integer || !parameter.Set(workset.IntegerValue) ||
                !element.WorksetId.Equals(workset))
                throw new InvalidOperationException("Fireproofing could not be assigned to the requested workset.");
        }
    }
}
