/*
 * Puts the app in the notification area as an icon with a context menu. The menu offers opening
 * the main window, toggling the drag wheel, opening settings and exiting. Open, settings and exit
 * only invoke callbacks passed in by the owner. The wheel toggle flips Enabled in the preferences
 * store and saves it. UpdateStatus re-reads the preferences to resync the toggle's check mark and
 * label after they change elsewhere.
 */
using System;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Engine.Services;
using Microsoft.Win32;

namespace Donustur.UI.Services;

public sealed class TrayHost : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _notifyIcon;
    private readonly PreferencesStore _preferencesStore;
    private readonly Action _openMainWindow;
    private readonly Action _openSettings;
    private readonly Action _exitApp;

    private readonly System.Windows.Forms.ToolStripMenuItem _toggleWheelItem;

    /// <summary>
    /// The icon becomes visible as soon as construction ends, so the callbacks must be usable from
    /// then on.
    /// </summary>
    public TrayHost(
        PreferencesStore preferencesStore,
        Action openMainWindow,
        Action openSettings,
        Action exitApp)
    {
        _preferencesStore = preferencesStore;
        _openMainWindow = openMainWindow;
        _openSettings = openSettings;
        _exitApp = exitApp;

        // Build Context Menu
        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        
        var openItem = new System.Windows.Forms.ToolStripMenuItem("LD Converter'ı Aç");
        // Shown in bold because it performs the same action as double-clicking the icon.
        openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);
        openItem.Click += (_, _) => _openMainWindow();
        contextMenu.Items.Add(openItem);

        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // The label embeds the current DragModifier; it changes only when UpdateStatus is called.
        _toggleWheelItem = new System.Windows.Forms.ToolStripMenuItem($"Sürükleme Çarkı ({_preferencesStore.Current.DragModifier})");
        _toggleWheelItem.Checked = _preferencesStore.Current.Enabled;
        // Flips and saves Enabled, then mirrors the saved value onto the check mark so the menu
        // matches what was stored.
        _toggleWheelItem.Click += (_, _) =>
        {
            var prefs = _preferencesStore.Current;
            prefs.Enabled = !prefs.Enabled;
            _preferencesStore.Save(prefs);
            _toggleWheelItem.Checked = prefs.Enabled;
        };
        contextMenu.Items.Add(_toggleWheelItem);

        var settingsItem = new System.Windows.Forms.ToolStripMenuItem("Ayarlar...");
        settingsItem.Click += (_, _) => _openSettings();
        contextMenu.Items.Add(settingsItem);

        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var exitItem = new System.Windows.Forms.ToolStripMenuItem("Çıkış");
        exitItem.Click += (_, _) => _exitApp();
        contextMenu.Items.Add(exitItem);

        // Setup NotifyIcon
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = AppIconProvider.GetTrayIcon(),
            Text = "LD Converter - Hızlı Dosya Dönüştürücü",
            ContextMenuStrip = contextMenu,
            Visible = true
        };

        _notifyIcon.DoubleClick += (_, _) => _openMainWindow();
    }

    /// <summary>
    /// The balloon is requested for 3000 ms; any exception from it is swallowed, so a failed toast
    /// never reaches the caller.
    /// </summary>
    public void ShowToast(string title, string message)
    {
        try
        {
            _notifyIcon.ShowBalloonTip(
                timeout: 3000,
                tipTitle: title,
                tipText: message,
                tipIcon: System.Windows.Forms.ToolTipIcon.Info);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Needed because the toggle's check mark and label are not updated when preferences change
    /// outside this menu.
    /// </summary>
    public void UpdateStatus()
    {
        _toggleWheelItem.Checked = _preferencesStore.Current.Enabled;
        _toggleWheelItem.Text = $"Sürükleme Çarkı ({_preferencesStore.Current.DragModifier})";
    }

    public void Dispose()
    {
        // Hides the icon before disposing it, removing it from the notification area at shutdown.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
