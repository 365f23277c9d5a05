using System.Collections.Generic;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Services;

/// <summary>
/// This gateway marshals all document access through Revit; callers only see snapshots and results.
/// </summary>
public interface IProjectGateway
{
    /// <summary>Collect the project once (Revit API marshalled).</summary>
    Task<ProjectSnapshot> LoadProjectAsync();

    /// <summary>Editable parameters for the given categories, from the live document.</summary>
    Task<IReadOnlyList<ParameterDescriptor>> GetParametersAsync(string documentKey, System.Collections.Generic.IReadOnlyCollection<long> categoryIds);

    /// <summary>
    /// Compute a foundation or wall documentation plan from the selected
    /// elements in the document that currently owns the selection.
    /// </summary>
    Task<AnalysisResult> AnalyzeAsync(AnalysisRequest request);

    /// <summary>Select the given elements in the host view and bring it forward.</summary>
    Task ShowElementsAsync(string documentKey, IReadOnlyCollection<long> elementIds);
}
