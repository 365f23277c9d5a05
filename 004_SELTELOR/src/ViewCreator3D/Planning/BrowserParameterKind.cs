namespace SELTELOR.ViewCreator3D.Planning;

/// <summary>How a browser grouping parameter takes its value: free text, a discipline or a phase.</summary>
public enum BrowserParameterKind
{
    Text,
    Discipline,
    Phase
}
