using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Services;

public interface IDocumentationGateway
{
    /// <summary>Plans the views, sheets, viewports and naming for a request.</summary>
    Task<DocumentationPlan> BuildPlanAsync(DocumentationRequest request, ProjectSnapshot snapshot);
    /// <summary>
    /// Executes a plan that BuildPlanAsync produced, and reports what was created.
    /// </summary>
    Task<CreationReport> ExecuteAsync(DocumentationPlan plan);
}
