namespace SELTELOR.RoomTag3D.UI;

/// <summary>
/// One entry of the Workset picker. <see cref="Id"/> is null when the workset does not exist yet
/// and will be created by the run.
/// </summary>
public sealed class WorksetChoice
{
    /// <summary>
    /// An id given means the workset exists and IsNew is false; omitting it marks a workset the run
    /// will create.
    /// </summary>
    public WorksetChoice(string name, int? id = null)
    {
        Name = name;
        Id = id;
    }

    public string Name { get; }
    public int? Id { get; }
    public bool IsNew => !Id.HasValue;
    public string Label => IsNew ? Name + " (new)" : Name;
}
