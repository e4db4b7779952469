/*
 * Keeps the process-wide Facepunch SteamClient initialized for the main app id and publishes
 * readiness through IsReady, ReadyChanged and a WeakReferenceMessenger message. StartAsync tries
 * once. On success, a 16 ms timer pumps callbacks; on failure, a 2 s timer retries quietly until
 * init succeeds and then swaps itself for the callback timer. If the client becomes invalid or
 * RunCallbacks throws, the runtime shuts the client down and falls back to the retry timer. _lock
 * guards both timers and the ready flag, and notifications go out only on a real change.
 * GetStartupGate and TryEnsureReady use a second probe app id to tell apart why init fails.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Steamworks;

namespace DraneLix.Services.Steamworks;

/// <summary>
///     Application-level Steam runtime owner (Facepunch.Steamworks).
///     Owns the process-global SteamClient lifecycle and provides readiness as Observable state.
/// </summary>
public sealed class SteamRuntime(
    uint appId,
    uint probeAppId,
    ILogger<ISteamRuntime> logger) : ISteamRuntime, IHostedService, IAsyncDisposable {
    private readonly uint _appId = appId;

    private readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;
    private readonly uint _probeAppId = probeAppId;
    /// <summary>
    /// The first retry comes 2 s after a failed start, then one every 2 s.
    /// </summary>
    private readonly TimeSpan _reinitInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// 16 ms gives about 62 callback runs per second.
    /// </summary>
    private readonly TimeSpan _updateInterval = TimeSpan.FromMilliseconds(16);

    private readonly object _lock = new();
    private Timer? _callbacksTimer;
    private bool _disposed;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so a retry tick that fires while an earlier TryInit is
    /// still running skips instead of overlapping.
    /// </summary>
    private int _reinitInProgress;
    private Timer? _reinitTimer;

    /// <summary>
    /// _disposed is set before stopping so timer ticks already queued see it and exit; a second
    /// call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (_disposed) return;
        _disposed = true;
        await StopAsync(CancellationToken.None);
    }


    public Task StartAsync(CancellationToken cancellationToken) {
        if (TryInit(_appId, true)) {
            lock (_lock) {
                if (_disposed) return Task.CompletedTask;
                // Disposal is re-checked under the lock because it can happen between TryInit and
                // here.
                EnsureCallbacksTimerLocked();
                StopReinitTimerLocked();
            }

            SetReady(true);
            return Task.CompletedTask;
        }

        lock (_lock) {
            if (_disposed) return Task.CompletedTask;
            EnsureReinitTimerLocked();
        }

        SetReady(false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Timers are stopped first so no further ticks pump callbacks or retry init while the client
    /// is shut down.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) {
        lock (_lock) {
            StopReinitTimerLocked();
            StopCallbacksTimerLocked();
        }

        if (SteamClient.IsValid)
            try {
                SteamClient.Shutdown();
            }
            catch {
                // swallow shutdown errors
            }

        SetReady(false);
        return Task.CompletedTask;
    }

    public bool IsReady { get; private set; }

    public event EventHandler<bool>? ReadyChanged;

    /// <summary>
    /// Throws ObjectDisposedException after disposal, and InvalidOperationException when not ready
    /// or the client has become invalid.
    /// </summary>
    public void EnsureReady() {
        if (_disposed) throw new ObjectDisposedException(nameof(SteamRuntime));
        if (!IsReady || !SteamClient.IsValid)
            throw new InvalidOperationException("Steam runtime is not ready");
    }

    public bool TryEnsureReady() {
        if (_disposed) return false;
        if (IsReady && SteamClient.IsValid) return true;

        // When not ready, a throwaway init with the probe app id tells whether Steam accepts any
        // client; it is shut down right away and IsReady and the timers are left untouched.
        SteamClient.Init(_probeAppId);
        var isValid = SteamClient.IsValid;
        SteamClient.Shutdown();
        return isValid;
    }

    /// <summary>
    /// Trace: if main app init succeeds, the result is Ok, or DayzNotOwned when not subscribed, and
    /// the client stays running. If the probe init also fails, the result is SteamNotRunning. If
    /// the probe succeeds, ownership of the main app decides between DayzNotOwned and
    /// SteamInitFailed.
    /// </summary>
    public SteamStartupGate GetStartupGate() {
        if (TryInit(_appId)) {
            if (!SafeIsSubscribedCurrentApp()) return SteamStartupGate.DayzNotOwned;

            return SteamStartupGate.Ok;
        }

        if (!TryInit(_probeAppId, false)) return SteamStartupGate.SteamNotRunning;

        var subscribed = SafeIsSubscribedToApp(_appId);
        SafeShutdown();

        if (!subscribed) return SteamStartupGate.DayzNotOwned;

        return SteamStartupGate.SteamInitFailed;
    }

    /// <summary>
    /// Any exception is read as not subscribed.
    /// </summary>
    private bool SafeIsSubscribedCurrentApp() {
        try {
            return SteamApps.IsSubscribed;
        }
        catch {
            return false;
        }
    }

    private bool SafeIsSubscribedToApp(uint appId) {
        try {
            return SteamApps.IsSubscribedToApp(appId);
        }
        catch (Exception ex) {
            logger.LogDebug(ex, "IsSubscribedToApp failed (AppId={AppId})", appId);
            return false;
        }
    }

    /// <summary>
    /// Returns true at once when a client is already valid, whatever appId is passed. With
    /// logFailure false, as the retry timer uses it, failures only log at debug level.
    /// </summary>
    private bool TryInit(uint appId, bool logFailure = true) {
        try {
            if (SteamClient.IsValid) return true;

            if (logFailure)
                logger.LogInformation("Initializing SteamClient (AppId={AppId})...", appId);

            // Best-effort shutdown before init in case of partial state
            try {
                SteamClient.Shutdown();
            }
            catch {
                // ignore shutdown errors during startup
            }

            SteamClient.Init(appId);

            if (!SteamClient.IsValid) {
                // SteamAPI_Init can return success while client is not yet logged-in / valid.
                // Do not treat IsValid=false as a hard failure here; keep retrying in the background.
                if (logFailure)
                    logger.LogWarning("SteamClient.Init done but IsValid=false");
                return false;
            }

            logger.LogInformation("Steam ready. Persona='{Name}', SteamId={SteamId}",
                SteamClient.Name, SteamClient.SteamId);
            return true;
        }
        catch (Exception ex) {
            if (logFailure)
                logger.LogWarning(ex, "Steam init failed (AppId={AppId}). Is Steam running?", appId);
            else
                logger.LogDebug(ex, "Steam init failed (retry later). AppId={AppId}", appId);
            return false;
        }
    }

    private void EnsureCallbacksTimerLocked() {
        if (_callbacksTimer is not null) return;

        // Due time zero, so the first pump runs immediately.
        _callbacksTimer = new Timer(_ => {
            try {
                if (_disposed) return;

                if (!SteamClient.IsValid) {
                    // This stops this very timer and starts the retry timer.
                    TransitionToNotReady("SteamClient.IsValid=false");
                    return;
                }

                SteamClient.RunCallbacks();
            }
            catch (Exception ex) {
                TransitionToNotReady("RunCallbacks failed", ex);
            }
        }, null, TimeSpan.Zero, _updateInterval);
    }

    private void StopCallbacksTimerLocked() {
        _callbacksTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _callbacksTimer?.Dispose();
        _callbacksTimer = null;
    }

    private void EnsureReinitTimerLocked() {
        if (_reinitTimer is not null) return;

        _reinitTimer = new Timer(_ => {
            // Exchange returns the previous value; 1 means another tick is still mid-retry.
            if (Interlocked.Exchange(ref _reinitInProgress, 1) == 1) return;

            try {
                if (_disposed) return;
                // Covers a tick that was queued before the timer was stopped after a successful
                // init.
                if (IsReady) return;

                var ok = TryInit(_appId, false);
                if (!ok) return;

                lock (_lock) {
                    if (_disposed) return;
                    EnsureCallbacksTimerLocked();
                    // The retry timer stops itself here; StopReinitTimerLocked also clears
                    // _reinitInProgress, and the finally clears it again harmlessly.
                    StopReinitTimerLocked();
                }

                SetReady(true);
            }
            finally {
                Interlocked.Exchange(ref _reinitInProgress, 0);
            }
        }, null, _reinitInterval, _reinitInterval);
    }

    private void StopReinitTimerLocked() {
        _reinitTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _reinitTimer?.Dispose();
        _reinitTimer = null;
        _reinitInProgress = 0;
    }

    /// <summary>
    /// Under the lock, this logs the reason, stops the callback pump, shuts down the client and
    /// arms the retry timer, then reports not ready outside the lock.
    /// </summary>
    private void TransitionToNotReady(string reason, Exception? ex = null) {
        lock (_lock) {
            if (_disposed) return;
            if (ex is not null)
                logger.LogWarning(ex, "Steam unavailable: {Reason}", reason);
            else
                logger.LogWarning("Steam unavailable: {Reason}", reason);

            StopCallbacksTimerLocked();

            try {
                SteamClient.Shutdown();
            }
            catch {
                // ignore shutdown errors
            }

            EnsureReinitTimerLocked();
        }

        SetReady(false);
    }

    /// <summary>
    /// Returns early when the value is unchanged, so repeated failures raise one notification. The
    /// handler is captured under the lock but invoked outside it, so subscriber code never runs
    /// while holding _lock, and subscriber exceptions are swallowed.
    /// </summary>
    private void SetReady(bool value) {
        EventHandler<bool>? handler;
        lock (_lock) {
            if (IsReady == value) return;
            IsReady = value;
            handler = ReadyChanged;
        }

        _messenger.Send(new SteamReadyStateChangedMessage(value));

        try {
            handler?.Invoke(this, value);
        }
        catch {
            // ignore subscriber errors
        }
    }

    private static void SafeShutdown() {
        try {
            if (SteamClient.IsValid) SteamClient.Shutdown();
        }
        catch {
            // ignore shutdown errors
        }
    }
}
