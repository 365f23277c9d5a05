namespace Fireproofing.Views;

// Carries the workset picked in the options dialog: an existing one by name or id, or a new one.
public sealed class OutputWorksetChoice
{
    public string? Name { get; set; }
    public int? Id { get; set; }
    public bool CreateNew { get; set; }
}
