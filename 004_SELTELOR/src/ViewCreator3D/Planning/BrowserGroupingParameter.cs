/*
 * Describes a view property that can group views, with its selectable choices. BrowserGrouping
 * builds the fixed discipline choices, each keyed "discipline:" plus its integer value.
 * ModelQueries fills these objects and picks a DefaultChoiceKey from the same key scheme.
 */
namespace SELTELOR.ViewCreator3D.Planning;

public class BrowserGroupingParameter
{
    public string Name { get; set; }
    public string Key { get; set; }
    public BrowserParameterKind Kind { get; set; }
    public string? DefaultChoiceKey { get; set; }
    /// <summary>
    /// Filled after construction; ModelQueries sets DefaultChoiceKey to one of these choices' Key
    /// values.
    /// </summary>
    public List<BrowserGroupingChoice> Choices { get; } = new();
    public override string ToString() => Name;
}

public sealed class BrowserGroupingChoice
{
    public string Name { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// Discipline choices set IntegerValue; phase choices from ModelQueries set ElementIdValue
    /// instead.
    /// </summary>
    public int IntegerValue { get; set; }
    public long ElementIdValue { get; set; }
    public override string ToString() => Name;
}

public static class BrowserGrouping
{
    public static List<BrowserGroupingChoice> GetDisciplineChoices() =>
    [
        Discipline("Architectural", 1),
        Discipline("Structural", 2),
        Discipline("Mechanical", 4),
        Discipline("Electrical", 8),
        Discipline("Plumbing", 16),
        Discipline("Coordination", 4095)
    ];

    /// <summary>
    /// For example, Discipline("Structural", 2) yields key "discipline:2", matching the key
    /// ModelQueries builds from a view's current discipline integer.
    /// </summary>
    private static BrowserGroupingChoice Discipline(string name, int value) => new()
    {
        Name = name,
        Key = "discipline:" + value,
        IntegerValue = value
    };
}
