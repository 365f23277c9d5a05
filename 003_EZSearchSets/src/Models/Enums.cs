/*
 * Defines three enums: eight search operators, four duplicate-handling choices and five generation
 * outcomes, from Created to Failed.
 */
namespace EZSearchSets.Models
{
    public enum SearchOperator
    {
        Equals,
        NotEquals,
        Contains,
        NotContains,
        StartsWith,
        EndsWith,
        Exists,
        NotExists
    }

    public enum DuplicateHandling
    {
        Skip,
        Replace,
        UpdateConditions,
        CreateDuplicate
    }

    public enum GenerationOutcome
    {
        Created,
        Updated,
        Replaced,
        Skipped,
        Failed
    }
}
