/*
 * Startup window that shows a background video or image, a loading status with progress, and then
 * a nickname prompt whose result the caller awaits. The caller feeds it through SetProgress,
 * SetStatus, SetUrl and SetNickname, calls TransitionToWelcome after Loaded, and awaits
 * WaitForContinueAsync. That task completes with the trimmed nickname from the Continue button or
 * the Enter key, or is cancelled if the window closes first. The background comes from the
 * settings store when one is available, and a static fallback image is shown whenever the video or
 * image cannot be displayed. The UI scale is recomputed on load and on every resize.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DraneLix.Services;
using DraneLix.Services.stores;
using DraneLix.Utils;
using DraneLix.ViewModels.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Windows;

public partial class LoadingWindow : Window
{
    private readonly LoadingWindowViewModel _vm;
    private readonly ILogger<LoadingWindow> _logger;
    /// <summary>
    /// Completes at most once: with the nickname on Continue or Enter, or cancelled on close.
    /// Continuations run asynchronously, so awaiting code does not resume inside a click handler or
    /// the Closing event.
    /// </summary>
    private readonly TaskCompletionSource<string?> _continueTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Set after any background failure. StartBackgroundVideo then returns at once, so the fallback
    /// image stays in place.
    /// </summary>
    private bool _backgroundVideoFailed;
    private bool _isShowingImage;

    public LoadingWindow()
    {
        InitializeComponent();
        WindowMaximizeToWorkArea.Enable(this);
        // Fitting waits for SourceInitialized, which fires once the native window handle exists.
        SourceInitialized += (_, _) => WindowWorkArea.FitToWorkArea(this);

        _vm = new LoadingWindowViewModel();
        DataContext = _vm;
        // A no-op logger keeps every later log call valid when no host or logger can be reached.
        _logger = TryGetHostLogger() ?? NullLogger<LoadingWindow>.Instance;
        _logger.LogInformation("LoadingWindow created");

        Loaded += (_, _) => UpdateUiScale();
        // Loaded handlers run in subscription order, so the scale is set before the background
        // starts.
        Loaded += (_, _) => StartBackgroundVideo();
        SizeChanged += (_, _) => UpdateUiScale();
        Closing += OnClosing;
    }

    /// <summary>
    /// A missing host or service provider gives null, and any exception while reaching them is
    /// swallowed and also gives null.
    /// </summary>
    private static ILogger<LoadingWindow>? TryGetHostLogger()
    {
        try
        {
            var host = App.HostApp;
            return host?.Services?.GetService<ILogger<LoadingWindow>>();
        }
        catch
        {
            return null;
        }
    }

    private void StartBackgroundVideo()
    {
        if (_backgroundVideoFailed)
        {
            return;
        }

        try
        {
            // Determine background mode and custom path from settings
            string? backgroundMode = null;
            // Both values stay null if the store or its settings are absent or throw, and
            // ResolveBackground then receives nulls.
            string? customPath = null;

            try
            {
                var settingsStore = App.HostApp?.Services?.GetService<SettingsStore>();
                backgroundMode = settingsStore?.Settings?.BackgroundMode;
                customPath = settingsStore?.Settings?.CustomBackgroundPath;
            }
            catch
            {
                // Settings store not available; use default
            }

            var (backgroundUri, isVideo, isCustom) = BackgroundVideoSource.ResolveBackground(backgroundMode, customPath);

            // A null URI means nothing could be resolved. The window switches to the fallback
            // image, and the failure flag makes later calls return early.
            if (backgroundUri is null)
            {
                _backgroundVideoFailed = true;
                _logger.LogWarning("LoadingWindow background not found. Expected 'Assets/{Pc}' or 'Assets/{Default}'.", "Fon.pc.mp4", "Fon.mp4");
                BackgroundVideo.Visibility = Visibility.Collapsed;
                BackgroundFallbackImage.Visibility = Visibility.Visible;
                return;
            }

            if (isVideo)
            {
                // Play video background
                _isShowingImage = false;
                BackgroundFallbackImage.Visibility = Visibility.Collapsed;
                // The fallback image is hidden before playback. MediaOpened hides it again, and
                // MediaFailed brings it back.
                BackgroundVideo.Source = backgroundUri;
                BackgroundVideo.Position = TimeSpan.Zero;
                BackgroundVideo.Play();
                _logger.LogInformation("LoadingWindow background video started: {Uri} (custom: {IsCustom})", backgroundUri, isCustom);
            }
            else
            {
                // Show static image background
                _isShowingImage = true;
                BackgroundVideo.Visibility = Visibility.Collapsed;
                
                // Load image from URI or file path
                try
                {
                    var imageSource = new System.Windows.Media.Imaging.BitmapImage();
                    imageSource.BeginInit();
                    imageSource.UriSource = backgroundUri;
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // afterwards. Freeze makes the bitmap immutable and usable from other threads.
                    imageSource.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    imageSource.EndInit();
                    imageSource.Freeze();
                    BackgroundFallbackImage.Source = imageSource;
                    BackgroundFallbackImage.Visibility = Visibility.Visible;
                    _logger.LogInformation("LoadingWindow background image loaded: {Uri}", backgroundUri);
                }
                catch (Exception imageEx)
                {
                    _logger.LogWarning(imageEx, "Failed to load custom background image");
                    // On failure the fallback element is shown with whatever Source it already
                    // had, because Source is only assigned after a successful load.
                    _backgroundVideoFailed = true;
                    BackgroundFallbackImage.Visibility = Visibility.Visible;
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures while resolving or starting the background. This catch does not see
            // the image-load exception, which is handled above.
            _backgroundVideoFailed = true;
            _logger.LogWarning(ex, "LoadingWindow background failed to start");
            BackgroundVideo.Visibility = Visibility.Collapsed;
            BackgroundFallbackImage.Visibility = Visibility.Visible;
        }
    }

    private void BackgroundVideo_OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Ensure the video is the visible backdrop; hide the fallback image.
        BackgroundFallbackImage.Visibility = Visibility.Collapsed;
    }

    private void BackgroundVideo_OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Restart the video to loop it.
        try
        {
            // Rewinding to zero and playing again makes the video loop endlessly.
            BackgroundVideo.Position = TimeSpan.Zero;
            BackgroundVideo.Play();
        }
        catch
        {
            // ignored
        }
    }

    private void BackgroundVideo_OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        // A playback error fires after Play has returned, so it is handled here rather than in
        // StartBackgroundVideo's catch.
        _backgroundVideoFailed = true;
        _logger.LogWarning(e.ErrorException, "LoadingWindow background video failed (MediaFailed)");
        BackgroundVideo.Visibility = Visibility.Collapsed;
        BackgroundFallbackImage.Visibility = Visibility.Visible;
    }

    public LoadingWindowViewModel ViewModel => _vm;
    public bool ExitRequested { get; private set; }

    public void SetProgress(double progress)
    {
        _vm.Progress = progress;
    }

    public void SetStatus(string? statusText)
    {
        // A null or blank status shows LOADING; otherwise the outer whitespace is trimmed, so "
        // Updating " becomes "Updating".
        _vm.StatusText = string.IsNullOrWhiteSpace(statusText) ? "LOADING" : statusText.Trim();
    }

    public void SetUrl(string url)
    {
        _vm.Url = url;
    }

    public void SetNickname(string? nickname)
    {
        // A null or blank nickname falls back to the default; otherwise it is trimmed the same way
        // as the status.
        _vm.Nickname = string.IsNullOrWhiteSpace(nickname) ? "OBNOVELPlayer" : nickname.Trim();
    }

    /// <summary>
    /// Ждём, пока пользователь ВВЕДЕТ ник и нажмет кнопку Continue.
    /// Возвращает ник (без пробелов).
    /// </summary>
    public Task<string?> WaitForContinueAsync()
    {
        // Every call returns the same task. Once it has completed, any later TrySetResult or
        // TrySetCanceled is ignored.
        return _continueTcs.Task;
    }

    /// <summary>
    /// Плавно показывает блок ввода ника и убирает loader.
    /// Вызывать строго после Loaded.
    /// </summary>
    public void TransitionToWelcome()
    {
        if (WelcomeOverlay.Visibility != Visibility.Visible)
        {
            WelcomeOverlay.Visibility = Visibility.Visible;
        }

        if (Resources["ShowWelcomeStoryboard"] is System.Windows.Media.Animation.Storyboard sb)
        {
            // Removing the handler before adding it keeps repeated calls from attaching it twice.
            // Begin(this) resolves the storyboard's targets by name within this window.
            sb.Completed -= ShowWelcomeStoryboardCompleted;
            sb.Completed += ShowWelcomeStoryboardCompleted;
            sb.Begin(this);
        }
        else
        {
            // Фолбэк — без анимации
            LoadingPanel.Visibility = Visibility.Collapsed;
            WelcomeOverlay.Opacity = 1;
            FocusNicknameBox();
        }
    }

    private void ShowWelcomeStoryboardCompleted(object? sender, EventArgs e)
    {
        if (sender is System.Windows.Media.Animation.Storyboard sb)
        {
            sb.Completed -= ShowWelcomeStoryboardCompleted;
        }

        // Runs when the animation finishes. It hides the loader and zeroes its opacity, then
        // focuses the nickname box.
        LoadingPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Opacity = 0;
        FocusNicknameBox();
    }

    private void UpdateUiScale()
    {
        // Baseline "design" resolution for 100% scale.
        const double baseWidth = 1600.0;
        const double baseHeight = 900.0;

        // Before the first layout ActualWidth is 0, so the declared Width is used instead. If
        // Width is Auto (NaN), raw becomes NaN and is reset to 1.0 below.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;

        // Use the smaller axis factor so UI stays inside the window bounds.
        var raw = Math.Min(width / baseWidth, height / baseHeight);
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0)
        {
            raw = 1.0;
        }

        // Clamp to reasonable bounds to avoid weird layouts.
        raw = Math.Clamp(raw, 0.55, 1.25);

        var scale = raw;
        scale = Math.Clamp(scale, 0.35, 2.5);

        // Push the scale into the ViewModel.
        _vm.UiScale = scale;
    }

    private void FocusNicknameBox()
    {
        // Даем WPF дорендерить layout.
        Dispatcher.InvokeAsync(() =>
        {
            NicknameBox.Focus();
            NicknameBox.SelectAll();
        });
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // The view model's CanContinue decides whether a nickname is acceptable; otherwise the
        // click is ignored.
        if (!_vm.CanContinue)
        {
            return;
        }

        _logger.LogInformation("LoadingWindow CONTINUE clicked (Nickname='{Nickname}')", _vm.Nickname);
        // Only the first accepted Continue or Enter sets the result, and later ones change
        // nothing.
        _continueTcs.TrySetResult(_vm.Nickname.Trim());
    }

    private void NicknameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (!_vm.CanContinue)
        {
            return;
        }

        // Marking Enter as handled stops it from reaching other handlers. This path does not log,
        // unlike the button.
        e.Handled = true;
        _continueTcs.TrySetResult(_vm.Nickname.Trim());
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("LoadingWindow CLOSE clicked");
        ExitRequested = true;
        // Cancelling before Close means OnClosing finds the task already completed and only logs.
        _continueTcs.TrySetCanceled();
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            // DragMove throws if the left button is no longer down when it runs, so such failures
            // are ignored.
            DragMove();
        }
        catch
        {
            // ignored
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Если закрыли окно до началы продолжения — считаем как отмену.
        if (!_continueTcs.Task.IsCompleted)
        {
            _logger.LogInformation("LoadingWindow closing: continue task not completed -> cancel");
            ExitRequested = true;
            _continueTcs.TrySetCanceled();
            return;
        }

        _logger.LogInformation("LoadingWindow closing: continue task completed (Canceled={Canceled})", _continueTcs.Task.IsCanceled);
    }
}
