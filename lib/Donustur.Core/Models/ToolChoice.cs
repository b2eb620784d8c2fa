namespace Donustur.Core.Models;

/// <summary>One conversion the catalogue offers: a chip in the main window, a segment on the wheel.</summary>
public sealed class ToolChoice
{
    /// <summary>The dispatcher's action id, e.g. "img_png".</summary>
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
}
