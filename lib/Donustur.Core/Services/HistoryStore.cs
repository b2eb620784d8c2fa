using Donustur.Core.Models;

namespace Donustur.Core.Services;

/// <summary>
/// The conversion history, newest first. Conversions add entries from worker threads, so every
/// change happens under a lock and Entries hands out a copy.
/// </summary>
public sealed class HistoryStore
{
    private readonly string _filePath;
    private readonly object _gate = new();
    private readonly List<HistoryEntry> _entries;

    /// <param name="filePath">The JSON file; by default history.json in the user's application-data folder.</param>
    public HistoryStore(string? filePath = null)
    {
        _filePath = filePath ?? JsonFile.DefaultPath("history.json");
        _entries = JsonFile.Read<List<HistoryEntry>>(_filePath) ?? new List<HistoryEntry>();
    }

    public event Action? Changed;

    public IReadOnlyList<HistoryEntry> Entries
    {
        get { lock (_gate) return _entries.ToList(); }
    }

    public void Add(HistoryEntry entry) => Update(entries => entries.Insert(0, entry));

    public void Remove(Guid id) => Update(entries => entries.RemoveAll(e => e.Id == id));

    public void Clear() => Update(entries => entries.Clear());

    private void Update(Action<List<HistoryEntry>> change)
    {
        lock (_gate)
        {
            change(_entries);
            JsonFile.Write(_filePath, _entries);
        }
        Changed?.Invoke();
    }
}
