namespace Donustur.Core.Models;

/// <summary>Everything the settings page, the tray and the main window read or write.</summary>
public sealed class AppPreferences
{
    /// <summary>The drag wheel is on.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>"Shift", "Ctrl" or "Alt".</summary>
    public string DragModifier { get; set; } = "Shift";
    public double WheelScale { get; set; } = 1.0;
    public int DefaultImageQuality { get; set; } = 90;
    public bool SoundEffectsEnabled { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoOpenOutputFolder { get; set; }
    public bool RunAtStartup { get; set; }
    /// <summary>"SameAsSource", "Desktop" or "Custom".</summary>
    public string OutputDirectoryMode { get; set; } = "SameAsSource";
    public string CustomOutputDirectory { get; set; } = string.Empty;
    public string? CustomLibreOfficePath { get; set; }
    public string? CustomFfmpegPath { get; set; }
    public string? CustomPandocPath { get; set; }
}
