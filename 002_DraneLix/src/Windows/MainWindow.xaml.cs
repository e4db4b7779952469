using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Services.stores;
using DraneLix.utils;
using DraneLix.ViewModels.MainWindow;
using Microsoft.Extensions.Logging;

namespace DraneLix.Windows;

/// <summary>
/// The launcher's main window, built by the container. It drives the tray controller and the
/// background coordinator, which are not in the container, and starts the view model on Loaded.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly SettingsStore _settingsStore;
    private readonly MainWindowTrayController _tray;
    private readonly MainWindowBackgroundCoordinator _background;

    public MainWindow(MainViewModel vm, SettingsStore settingsStore, IMessenger messenger, ILogger<MainWindow> logger)
    {
        InitializeComponent();

        _vm = vm;
        _settingsStore = settingsStore;
        DataContext = vm;

        // The tray "Exit" only shuts the application down: App.OnExit runs the shutdown steps.
        _tray = new MainWindowTrayController(settingsStore, logger, () => Task.CompletedTask);
        _background = new MainWindowBackgroundCoordinator(new BackgroundVideoController(logger), settingsStore);

        // WindowInit and Load have no other caller; Load ends with the command-line auto-connect.
        Loaded += async (_, _) =>
        {
            _background.Start(BackgroundVideoA, BackgroundVideoB, BackgroundFallbackImage);
            _background.UpdatePlayback(this, BackgroundVideoA, BackgroundVideoB);
            await _vm.WindowInit();
            await _vm.Load();
        };
        StateChanged += OnStateChanged;
        IsVisibleChanged += (_, _) => _background.UpdatePlayback(this, BackgroundVideoA, BackgroundVideoB);
        Closing += OnClosing;
        Closed += (_, _) => _tray.DisposeTrayIcon();
        // Clicks that no control takes (empty parts of the window) drag it when the setting is on.
        MouseLeftButtonDown += (_, e) =>
        {
            if (_settingsStore.Settings?.WindowDragFromAnywhere == true)
                WindowChromeHelper.DragMoveIfPressed(this, e);
        };

        // Null values mean "from the settings": the coordinator falls back to SettingsStore.
        messenger.Register<BackgroundChangedMessage>(this, (_, m) => _background.ApplyOverrideAndReload(
            this, BackgroundVideoA, BackgroundVideoB, BackgroundFallbackImage, m.BackgroundMode!, m.CustomBackgroundPath!));
    }

    /// <summary>
    /// Restores the window from the tray or from minimised and activates it. Called on the UI
    /// thread by the commands a second instance sends.
    /// </summary>
    public void BringToForeground()
    {
        _tray.RestoreFromTray(this);
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;

        Show();
        Activate();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // The tray controller's own Hide and state reset must not overwrite the saved state.
        if (_tray.IsStateChangeSuppressed)
            return;

        if (WindowState == WindowState.Minimized)
            _tray.TryMinimizeToTray(this);
        else if (_settingsStore.Settings != null)
            _settingsStore.Settings.WindowIsMaximized = WindowState == WindowState.Maximized;

        _background.UpdatePlayback(this, BackgroundVideoA, BackgroundVideoB);
    }

    /// <summary>
    /// With MinimizeLauncherToTray on, closing the window sends it to the tray. An application
    /// shutdown (tray "Exit") cannot be cancelled, so it still closes, and the queued minimise
    /// then finds the window closed (not visible) and adds no tray icon.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_settingsStore.Settings?.MinimizeLauncherToTray != true)
            return;

        e.Cancel = true;
        Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible)
                _tray.MinimizeToTrayFromClose(this);
        });
    }

    private void BackgroundVideo_MediaOpened(object sender, RoutedEventArgs e) =>
        _background.OnMediaOpened(BackgroundFallbackImage);

    private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e) =>
        _background.OnMediaEnded((MediaElement)sender);

    private void BackgroundVideo_MediaFailed(object? sender, ExceptionRoutedEventArgs e) =>
        _background.OnMediaFailed(e.ErrorException, BackgroundFallbackImage, BackgroundVideoA, BackgroundVideoB);
}
