namespace MiveVik.Models;

/// <summary>
/// Which node graph the scripts search; the int value goes to them as --graph-type.
/// </summary>
public enum NodeGraphType
{
    Clip = 0,
    Timeline = 1,
    GroupPreClip = 2,
    GroupPostClip = 3,
    /// <summary>All four, in processing order.</summary>
    Auto = 4
}

public static class NodeGraphTypeExtensions
{
    public static string DisplayName(this NodeGraphType type) => type switch
    {
        NodeGraphType.Clip => "Clip",
        NodeGraphType.Timeline => "Timeline",
        NodeGraphType.GroupPreClip => "Group Pre-Clip",
        NodeGraphType.GroupPostClip => "Group Post-Clip",
        _ => "Auto-detect"
    };
}
