/*
 * Runs the app as a single instance: a second launch notifies the running instance and shuts down,
 * otherwise it creates and starts the controller and applies the saved theme. On exit, theme,
 * controller and instance service are disposed.
 */
using System.Windows;
using ScreenLensAI.Services;

namespace ScreenLensAI.App;

public partial class App : Application
{
    private SingleInstanceService? singleInstanceService;
    private AppController? controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        DpiAwareness.TryEnablePerMonitorV2();

        singleInstanceService = SingleInstanceService.TryStart(() =>
        {
            // Dispatcher.Invoke runs the notification on the UI thread; the null check covers
            // calls arriving before the controller exists.
            Dispatcher.Invoke(() =>
            {
                controller?.ShowAlreadyRunningNotification();
            });
        });

        if (singleInstanceService == null)
        {
            // Another instance is already running.
            SingleInstanceService.NotifyExistingInstance();
            Shutdown();
            return;
        }

        base.OnStartup(e);

        controller = new AppController();
        controller.Start();

        // Runs after Start so the controller's settings can supply the theme mode.
        ThemeService.Initialize(Resources, Dispatcher, controller.Settings.ThemeMode);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ThemeService.Dispose();
        controller?.Dispose();
        singleInstanceService?.Dispose();
        base.OnExit(e);
    }
}
