namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>
/// An entry in a choice list of Revit elements (a view type for example), carrying
/// the element's id so a row can keep its choice when the list is rebuilt.
/// </summary>
public sealed class ElementOption
{
    public ElementOption(long? id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Id is nullable, so an entry can stand for no element, such as a "none" choice, and still
    /// carry a display name.
    /// </summary>
    public long? Id { get; }
    public string Name { get; }

    /// <summary>
    /// The name is returned so a list control shows it without needing a display path.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>An entry in an enumeration-valued choice list (sheet placement).</summary>
public sealed class EnumOption<T>
{
    public EnumOption(T value, string label)
    {
        Value = value;
        Label = label;
    }

    public T Value { get; }
    public string Label { get; }

    public override string ToString() => Label;
}
