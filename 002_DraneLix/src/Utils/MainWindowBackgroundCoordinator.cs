/*
 * Adapts a BackgroundVideoController to the main window by forwarding its two-MediaElement
 * playback calls and media events. It also gives the controller a callback that reads the
 * background mode and custom path. ApplyOverrideAndReload temporarily substitutes caller-supplied
 * values for those settings while it resets, restarts and updates playback. It then clears them,
 * so later reads fall back to the SettingsStore.
 */
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using DraneLix.Services.stores;

namespace DraneLix.utils;

public sealed class MainWindowBackgroundCoordinator
{
    private readonly SettingsStore _settingsStore;
    private readonly BackgroundVideoController _controller;
    
    private string? _overrideBackgroundMode;
    private string? _overrideCustomBackgroundPath;
    
    public MainWindowBackgroundCoordinator(
        BackgroundVideoController controller,
        SettingsStore settingsStore)
    {
        _controller = controller;
        _settingsStore = settingsStore;
    }


    public void Start(
        MediaElement backgroundVideoA,
        MediaElement backgroundVideoB,
        Image backgroundFallbackImage)
    {
        // The settings are passed as a delegate, not as values, so the controller gets whatever
        // GetBackgroundSettings returns at the moment it calls it.
        _controller.StartDual(
            backgroundVideoA: backgroundVideoA,
            backgroundVideoB: backgroundVideoB,
            backgroundFallbackImage: backgroundFallbackImage,
            settingsProvider: GetBackgroundSettings);
    }

    public void UpdatePlayback(
        Window window,
        MediaElement backgroundVideoA,
        MediaElement backgroundVideoB)
    {
        _controller.UpdatePlayback(window, backgroundVideoA, backgroundVideoB);
    }

    public void OnMediaOpened(Image backgroundFallbackImage)
    {
        _controller.OnMediaOpened(backgroundFallbackImage);
    }

    public void OnMediaEnded(MediaElement element)
    {
        _controller.LoopMedia(element);
    }

    public void OnMediaFailed(
        Exception error,
        Image backgroundFallbackImage,
        MediaElement backgroundVideoA,
        MediaElement backgroundVideoB)
    {
        // Both video elements are handed over together so the controller's failure handling covers
        // each of them.
        _controller.HandleMediaFailed(
            error: error,
            reason: "Background video failed (MediaFailed)",
            backgroundFallbackImage: backgroundFallbackImage,
            allMedia: [backgroundVideoA, backgroundVideoB]);
    }

    public void ApplyOverrideAndReload(
        Window window,
        MediaElement backgroundVideoA,
        MediaElement backgroundVideoB,
        Image backgroundFallbackImage,
        string backgroundMode,
        string customBackgroundPath)
    {
        // Before state clearing
        _controller.ResetState();

        // The overrides are set after ResetState and before Start, so any settings read the
        // controller makes during Start or UpdatePlayback returns these values.
        _overrideCustomBackgroundPath = customBackgroundPath;
        _overrideBackgroundMode = backgroundMode;

        Start(
            backgroundVideoA: backgroundVideoA,
            backgroundVideoB: backgroundVideoB,
            backgroundFallbackImage: backgroundFallbackImage);

        UpdatePlayback(
            window: window,
            backgroundVideoA: backgroundVideoA,
            backgroundVideoB: backgroundVideoB);

        // Once cleared, later calls to the settings callback return the stored settings again.
        _overrideCustomBackgroundPath = null;
        _overrideBackgroundMode = null;
    }

    private (string mode, string customBackgroundPath) GetBackgroundSettings()
    {
        // Precedence is override, then stored setting, then "DefaultVideo"; the custom path has no
        // fallback and can come back null.
        var mode = _overrideBackgroundMode ?? _settingsStore.Settings?.BackgroundMode ?? "DefaultVideo";
        var customPath = _overrideCustomBackgroundPath ?? _settingsStore.Settings?.CustomBackgroundPath;
        return (mode, customPath);
    }
}
