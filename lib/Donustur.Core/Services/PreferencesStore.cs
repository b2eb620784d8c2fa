using Donustur.Core.Models;

namespace Donustur.Core.Services;

/// <summary>
/// Holds the one AppPreferences instance the program shares. Callers change Current in place and
/// then Save it, which persists the file and tells every listener.
/// </summary>
public sealed class PreferencesStore
{
    private readonly string _filePath;

    /// <param name="filePath">The JSON file; by default preferences.json in the user's application-data folder.</param>
    public PreferencesStore(string? filePath = null)
    {
        _filePath = filePath ?? JsonFile.DefaultPath("preferences.json");
        Current = JsonFile.Read<AppPreferences>(_filePath) ?? new AppPreferences();
    }

    public AppPreferences Current { get; private set; }

    public event Action<AppPreferences>? Changed;

    public void Save(AppPreferences preferences)
    {
        Current = preferences;
        JsonFile.Write(_filePath, preferences);
        Changed?.Invoke(preferences);
    }
}
