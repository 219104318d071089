using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ScreenLensAI.Core;

namespace ScreenLensAI.Services;

/// <summary>
/// Loads the saved settings and keeps the tray icon, through which the app is seen and closed.
/// </summary>
internal sealed class AppController : IDisposable
{
    private NotifyIcon? trayIcon;

    public AppSettings Settings { get; private set; } = AppSettings.Default;

    public void Start()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppSettings.DefaultAppName);
        Settings = SettingsStore.Load(Path.Combine(folder, "settings.json"));

        var menu = new ContextMenuStrip();
        menu.Items.Add("Exit", null, (_, _) => System.Windows.Application.Current.Shutdown());
        trayIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = Settings.AppName,
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    public void ShowAlreadyRunningNotification() =>
        trayIcon?.ShowBalloonTip(3000, Settings.AppName, $"{Settings.AppName} is already running.", ToolTipIcon.Info);

    public void Dispose()
    {
        if (trayIcon is null)
        {
            return;
        }

        trayIcon.Visible = false;
        trayIcon.ContextMenuStrip?.Dispose();
        trayIcon.Dispose();
        trayIcon = null;
    }
}
