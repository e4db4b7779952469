using DraneLix.Utils;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DraneLix.utils;

/// <summary>
/// Plays the main window's background the way LoadingWindow plays its own: a looped muted video,
/// or a still image in the fallback Image. The video plays in the first element; the second
/// stays stopped and collapsed. After a failure the fallback image stays until ResetState.
/// </summary>
public sealed class BackgroundVideoController
{
    private readonly ILogger _logger;

    private MediaElement? _activeVideo;
    private bool _failed;

    public BackgroundVideoController(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads the mode and custom path from settingsProvider and shows the background they resolve
    /// to. With nothing to show, the fallback image stays visible.
    /// </summary>
    public void StartDual(
        MediaElement backgroundVideoA,
        MediaElement backgroundVideoB,
        Image backgroundFallbackImage,
        Func<(string mode, string customBackgroundPath)> settingsProvider)
    {
        if (_failed)
            return;

        try
        {
            var (mode, customPath) = settingsProvider();
            var (backgroundUri, isVideo, isCustom) = BackgroundVideoSource.ResolveBackground(mode, customPath);

            backgroundVideoB.Stop();
            backgroundVideoB.Visibility = Visibility.Collapsed;

            if (backgroundUri is null)
            {
                _failed = true;
                _logger.LogWarning("Main window background not found (mode {Mode})", mode);
                backgroundVideoA.Visibility = Visibility.Collapsed;
                backgroundFallbackImage.Visibility = Visibility.Visible;
                return;
            }

            if (isVideo)
            {
                // The fallback image stays until MediaOpened, so there is no black frame.
                _activeVideo = backgroundVideoA;
                backgroundVideoA.Visibility = Visibility.Visible;
                backgroundVideoA.Source = backgroundUri;
                backgroundVideoA.Position = TimeSpan.Zero;
                backgroundVideoA.Play();
                _logger.LogInformation("Main window background video started: {Uri} (custom: {IsCustom})", backgroundUri, isCustom);
                return;
            }

            backgroundVideoA.Visibility = Visibility.Collapsed;

            var imageSource = new BitmapImage();
            imageSource.BeginInit();
            imageSource.UriSource = backgroundUri;
            // OnLoad reads the whole file at EndInit, so the file is not held open afterwards.
            imageSource.CacheOption = BitmapCacheOption.OnLoad;
            imageSource.EndInit();
            imageSource.Freeze();
            backgroundFallbackImage.Source = imageSource;
            backgroundFallbackImage.Visibility = Visibility.Visible;
            _logger.LogInformation("Main window background image loaded: {Uri}", backgroundUri);
        }
        catch (Exception ex)
        {
            HandleMediaFailed(ex, "Main window background failed to start", backgroundFallbackImage,
                [backgroundVideoA, backgroundVideoB]);
        }
    }

    /// <summary>
    /// Pauses the video while the window is minimised or hidden (in the tray) and plays it
    /// otherwise.
    /// </summary>
    public void UpdatePlayback(Window window, MediaElement backgroundVideoA, MediaElement backgroundVideoB)
    {
        if (_failed || _activeVideo == null)
            return;

        if (window.WindowState == WindowState.Minimized || !window.IsVisible)
            _activeVideo.Pause();
        else
            _activeVideo.Play();
    }

    public void OnMediaOpened(Image backgroundFallbackImage)
    {
        // The video is the visible backdrop now.
        backgroundFallbackImage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// MediaElement has no loop setting; seeking to zero and replaying loops the video.
    /// </summary>
    public void LoopMedia(MediaElement element)
    {
        try
        {
            element.Position = TimeSpan.Zero;
            element.Play();
        }
        catch
        {
            // ignored
        }
    }

    public void HandleMediaFailed(
        Exception error,
        string reason,
        Image backgroundFallbackImage,
        IReadOnlyList<MediaElement> allMedia)
    {
        _failed = true;
        _activeVideo = null;
        _logger.LogWarning(error, "{Reason}", reason);

        foreach (var media in allMedia)
        {
            media.Stop();
            media.Visibility = Visibility.Collapsed;
        }

        backgroundFallbackImage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Stops the playing video and clears a failure, so the next StartDual tries again.
    /// </summary>
    public void ResetState()
    {
        _activeVideo?.Stop();
        _activeVideo = null;
        _failed = false;
    }
}
