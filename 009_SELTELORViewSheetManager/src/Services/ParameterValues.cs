using System.Collections.Generic;
using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Services.Tables;

namespace SELTELOR.ViewSheetManager.Services
{
    /// <summary>Applying mapped parameter strings to an element.</summary>
    internal static class ParameterValues
    {
        /// <summary>Applies one element's mapped parameter values (key → string), returning a
        /// "Parameter: value" note per parameter that couldn't be set.</summary>
        public static IEnumerable<string> Apply(Document doc, Element element,
            IReadOnlyDictionary<string, string> values)
        {
            foreach (var pair in values)
            {
                // A key that does not parse, or a parameter the element does not have, leaves the
                // parameter null. It is still handed to Write so a failure can be reported.
                var parameter = ParameterDescriptor.FromKey(pair.Key) is { } key
                    ? ParameterService.Find(element, key) : null;
                if (ParameterText.Write(doc, parameter, pair.Value) is { } error)
                    yield return (parameter?.Definition.Name ?? pair.Key) + ": " + error;
            }
        }
    }
}
