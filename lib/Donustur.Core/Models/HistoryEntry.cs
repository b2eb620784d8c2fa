namespace Donustur.Core.Models;

public sealed class HistoryEntry
{
    /// <summary>
    /// Stored in the JSON, so Remove still finds an entry after a restart.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = string.Empty;
    /// <summary>Like "PNG → JPG" or "METİN → QR PNG".</summary>
    public string FormatSummary { get; init; } = string.Empty;
    public IReadOnlyList<string> OutputFiles { get; init; } = Array.Empty<string>();
    public long OriginalSizeBytes { get; init; }
    public long OutputSizeBytes { get; init; }
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
