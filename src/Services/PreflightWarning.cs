/*
 * Holds one pre-flight warning: tier and tool name are required, location and node label default
 * to empty.
 */
namespace MiveVik.Services;

/// <summary>
/// A pre-flight warning.
/// </summary>
public class PreflightWarning
{
    public required string Tier { get; init; }
    public required string ToolName { get; init; }
    public string Location { get; init; } = "";
    public string NodeLabel { get; init; } = "";
}
