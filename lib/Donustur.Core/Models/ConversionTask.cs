namespace Donustur.Core.Models;

public enum ConversionTaskStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Canceled
}

public sealed class ConversionOptions
{
    /// <summary>1–100, used by the image encoders.</summary>
    public int ImageQuality { get; set; } = 90;
}

/// <summary>One run of an action over the selected files; the dispatcher updates its status.</summary>
public sealed class ConversionTask
{
    public IReadOnlyList<string> InputFiles { get; init; } = Array.Empty<string>();
    public string TargetActionId { get; init; } = string.Empty;
    public string TargetDisplayName { get; init; } = string.Empty;
    public ConversionOptions Options { get; init; } = new();
    public ConversionTaskStatus Status { get; set; } = ConversionTaskStatus.Pending;
    /// <summary>qr_read leaves the decoded text here.</summary>
    public string? CurrentStatusMessage { get; set; }
}

/// <summary>What ConversionDispatcher.ExecuteTaskAsync returns.</summary>
public sealed class ConversionResult
{
    public bool Success { get; init; }
    public IReadOnlyList<string> OutputFiles { get; init; } = Array.Empty<string>();
    public string? ErrorMessage { get; init; }
}
