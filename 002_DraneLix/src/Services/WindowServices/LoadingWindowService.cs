/*
 * Owns a single LoadingWindow for the startup sequence. _window and _isShown hold the shared state
 * and are changed only inside dispatched UI callbacks. OpenAsync must come first; every setter,
 * TransitionToWelcome and WaitForContinueAsync calls EnsureWindowExists and throws
 * InvalidOperationException before OpenAsync or after Close. Opening goes through
 * IUiDispatcher.RunAsync, and the other calls go through IUiDispatcher.Run. WaitForContinueAsync
 * returns the window's answer when the user continues, or cancels with the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DraneLix.utils.UI;
using DraneLix.Windows;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.WindowServices
{
    /// <summary>
    /// Сервис для управления LoadingWindow в процессе инициализации приложения.
    /// </summary>
    public class LoadingWindowService : ILoadingWindowService, IWindowService
    {
        private readonly ILogger<LoadingWindowService> _logger;
        private readonly IUiDispatcher _uiDispatcher;
        private LoadingWindow? _window;
        private bool _isShown = false;

        public LoadingWindowService(ILogger<LoadingWindowService> logger, IUiDispatcher uiDispatcher)
        {
            _logger = logger;
            _uiDispatcher = uiDispatcher;
        }

        /// <summary>
        /// IsLoaded is also checked, so a window closed without going through Close reports false
        /// even though _window and _isShown are still set.
        /// </summary>
        public bool IsShown => _isShown && _window != null && _window.IsLoaded;
        public bool IsExitRequested => _window?.ExitRequested ?? false;

        public async Task OpenAsync(CancellationToken ct = default)
        {
            // A second OpenAsync while a window exists only logs a warning and keeps the existing
            // window.
            if (_isShown && _window != null)
            {
                _logger.LogWarning("LoadingWindow is already shown");
                return;
            }

            _logger.LogInformation("Opening LoadingWindow");
            // Cancellation is checked only before dispatching. Once dispatched, the window is
            // created regardless of the token.
            ct.ThrowIfCancellationRequested();

            var tcs = new TaskCompletionSource<bool>();

            await _uiDispatcher.RunAsync(() =>
            {
                _window = new LoadingWindow();
                _window.Show();
                _isShown = true;
                _logger.LogInformation("LoadingWindow opened successfully");
                tcs.SetResult(true);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            // The token is registered only after RunAsync has been awaited. TrySetCanceled does
            // nothing if the UI callback has already set the result.
            if (ct.CanBeCanceled)
            {
                ct.Register(() =>
                {
                    _logger.LogInformation("LoadingWindow open operation cancelled");
                    tcs.TrySetCanceled(ct);
                });
            }

            await tcs.Task;
        }

        public void Close()
        {
            // Does nothing when no window is shown, so a repeated Close has no effect.
            if (_window == null || !_isShown)
                return;

            _logger.LogInformation("Closing LoadingWindow");

            _uiDispatcher.Run(() =>
            {
                // The reference and the flag are cleared together, so the guards in
                // EnsureWindowExists and OpenAsync see the service as closed.
                _window.Close();
                _window = null;
                _isShown = false;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }



        #region Core UI API

        public void SetProgress(double progress)
        {
            EnsureWindowExists();

            _uiDispatcher.Run(() =>
            {
                _window!.SetProgress(progress);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            // The debug entry is written after the dispatch call, not from the UI thread.
            _logger.LogDebug("LoadingWindow progress set to {Progress}", progress);
        }

        public void SetStatus(string statusText)
        {
            EnsureWindowExists();

            _uiDispatcher.Run(() =>
            {
                _window!.SetStatus(statusText);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            _logger.LogDebug("LoadingWindow status set to '{Status}'", statusText);
        }

        public void SetUrl(string url)
        {
            EnsureWindowExists();

            _uiDispatcher.Run(() =>
            {
                _window!.SetUrl(url);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            _logger.LogDebug("LoadingWindow URL set to '{Url}'", url);
        }

        public void SetNickname(string nickname)
        {
            EnsureWindowExists();

            _uiDispatcher.Run(() =>
            {
                _window!.SetNickname(nickname);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            _logger.LogDebug("LoadingWindow nickname set to '{Nickname}'", nickname);
        }

        /// <summary>
        /// Переключает окно из режима загрузки в welcome screen.
        /// </summary>
        public void TransitionToWelcome()
        {
            EnsureWindowExists();

            _logger.LogInformation("LoadingWindow transitioning to welcome screen");

            _uiDispatcher.Run(() =>
            {
                _window!.TransitionToWelcome();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Ожидает, пока пользователь нажмёт Play/Quit или сработает CancellationToken.
        /// </summary>
        /// <param name="ct">CancellationToken (например, оболочки, закрывающей окно)</param>
        public async Task<string> WaitForContinueAsync(CancellationToken ct = default)
        {
            EnsureWindowExists();

            _logger.LogInformation("LoadingWindow waiting for user to continue");

            // The window's own wait task is started first. Without a cancellable token, it is
            // simply awaited.
            var waitingTask = _window!.WaitForContinueAsync();

            if (!ct.CanBeCanceled)
                return await waitingTask;

            var tcs = new TaskCompletionSource<string>();
            var registration = ct.Register(() =>
            {
                _logger.LogInformation("WaitForContinueAsync cancelled by token");
                tcs.TrySetCanceled(ct);
            });

            try
            {
                // WhenAny finishes with whichever task ends first, and the second await unwraps
                // it. The user's choice is returned, or cancellation surfaces as an
                // OperationCanceledException while the window keeps waiting.
                return await await Task.WhenAny(waitingTask, tcs.Task);
            }
            finally
            {
                // Disposing the registration stops the callback from firing after this method has
                // returned.
                await registration.DisposeAsync();
            }
        }

        #endregion

        /// <summary>
        /// Both the window reference and the _isShown flag must be set; either missing means
        /// OpenAsync has not completed or Close has run.
        /// </summary>
        private void EnsureWindowExists()
        {
            if (_window == null || !_isShown)
                throw new InvalidOperationException("LoadingWindow is not shown. Call OpenAsync() first.");
        }
    }
}
