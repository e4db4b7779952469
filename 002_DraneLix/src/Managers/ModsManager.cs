/*
 * Coordinates the mod list for the UI. It loads Workshop mods plus valid local mod folders into
 * the shared ModStore, keeps a search index in step, and reports progress and results as messenger
 * messages sent through the UI dispatcher. Loads run one at a time under a semaphore with a
 * replaceable cancellation source. Installs and deletes are queued as jobs on an unbounded
 * channel, which a worker pool started in the constructor drains. Disposing stops that pool and
 * closes the queue.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services.Filter;
using DraneLix.Services.Mods;
using DraneLix.Services.Steamworks;
using DraneLix.Services.stores;
using DraneLix.utils;
using DraneLix.utils.UI;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace DraneLix.Managers;

public sealed class ModsManager : IModsManager, IDisposable
{
    private readonly IUiDispatcher _dispatcher;
    private readonly IModInstallService _installer;
    private readonly IModsLoadService _loader;
    private readonly ILogger<IModsManager> _logger;
    private readonly IMessenger _messenger;
    private readonly IModRemoveService _remover;
    private readonly ISteamWorkshopService _steamWorkshopService;
    private readonly LuceneModsIndexService _luceneModsIndexService;
    private readonly ModStore _modStore;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// Serializes LoadMods; it is taken before the cancellation source is reset and released in the
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _opSemaphore = new(1, 1);

    private readonly ChannelWorkerPool<Func<CancellationToken, Task>> _lockPool;
    /// <summary>
    /// Job queue for installs and deletes. Any thread may write to it, and a single reader,
    /// _lockPool, drains it through ExecuteLockTask.
    /// </summary>
    private readonly Channel<Func<CancellationToken, Task>> _lockChannel;
    private readonly CancellationTokenSource _lockCts;
    /// <summary>
    /// Cancellation source of the current or last load. ResetCts replaces it on each load and
    /// Cancel cancels it; queued install and delete jobs do not use it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ModsManager(
        ILogger<IModsManager> logger,
        IUiDispatcher dispatcher,
        IModsLoadService loader,
        IModInstallService installer,
        IModRemoveService remover,
        IMessenger messenger,
        ISteamWorkshopService steamWorkshopService,
        LuceneModsIndexService luceneModsIndexService,
        ModStore modStore,
        SettingsStore settingsStore)
    {
        _logger = logger;
        _dispatcher = dispatcher;
        _loader = loader;
        _installer = installer;
        _remover = remover;
        _messenger = messenger;
        _steamWorkshopService = steamWorkshopService;
        _luceneModsIndexService = luceneModsIndexService;
        _modStore = modStore;
        _settingsStore = settingsStore;
        _lockCts = new();
        _lockChannel = Channel.CreateUnbounded<Func<CancellationToken, Task>>(new()
        {
            SingleReader = true,
            SingleWriter = false
        });
        // The pool starts reading at once, so jobs written before any load are still processed;
        // _lockCts stops it on Dispose.
        _lockPool = new(_lockChannel.Reader, 1, ExecuteLockTask);
        _lockPool.Start(_lockCts.Token);
        SubscribeEvents();
        _logger.LogInformation("ModsManager initialized");
    }

    public bool IsLoading { get; private set; }
    public bool CanRun => !IsLoading;

    public async Task LoadMods(bool isRefresh, CancellationToken ct = default)
    {
        // Early exit when a load is already marked as running; a caller that passes this check
        // before IsLoading is set waits on the semaphore instead.
        if (!CanRun)
        {
            _logger.LogDebug("ModsManager: LoadMods ignored (IsLoading={IsLoading})", IsLoading);
            return;
        }

        await _opSemaphore.WaitAsync(ct).ConfigureAwait(false);
        // Cancels and disposes the previous load's source and links a new one to ct, so either the
        // caller's token or Cancel stops this load.
        ResetCts(ct);
        try
        {
            SetLoadingState(true, isRefresh);
            _logger.LogInformation("Starting mods load (refresh={Refresh})", isRefresh);

            var mods = await _loader.LoadAsync(_cts!.Token).ConfigureAwait(false);
            var localItems = BuildLocalModItems();

            // The store is rebuilt in place: Workshop mods come first, sorted by title ignoring
            // case ("alpha" before "Beta"), then local folder mods in settings order.
            _modStore.WorkshopItems.Clear();
            foreach (var m in mods.OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase))
                _modStore.WorkshopItems.Add(m);
            foreach (var local in localItems)
                _modStore.WorkshopItems.Add(local);

            // Drops selections whose items vanished in the rebuild.
            _modStore.PruneSelectionToExistingItems();

            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ModsUpdatedMessage(isRefresh ? ModsUpdateType.Refresh : ModsUpdateType.Replace));
                _messenger.Send(new ModsStatusUpdatedMessage("Ready"));
            }).ConfigureAwait(false);

            // Only the Workshop mods are indexed; local folder items are not passed to the index.
            _luceneModsIndexService.IndexMods(mods);
            _logger.LogInformation("Mods load completed");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Mods load cancelled");
            await _dispatcher.RunAsync(() => _messenger.Send(new ModsStatusUpdatedMessage("Cancelled"))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading mods");
            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ModsOperationErrorMessage(ex.Message));
                _messenger.Send(new ModsStatusUpdatedMessage("Error"));
            }).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, cancel and error, so IsLoading returns to false and the semaphore
            // is released in every case.
            SetLoadingState(false, isRefresh);
            _opSemaphore.Release();
        }
    }

    /// <summary>
    /// Queues the install and returns true once the job is written, before it runs. Returns false
    /// when writing fails, such as when ct is cancelled or Dispose has completed the channel.
    /// Install errors surface only as messages.
    /// </summary>
    public async Task<bool> Install(WorkshopItem item, CancellationToken ct = default)
    {
        try
        {
            await _lockChannel.Writer.WriteAsync(async token =>
            {
                await _dispatcher.RunAsync(() => _messenger.Send(new ModOperationStateMessage(item.PublishedFileId, IsInOperation: true))).ConfigureAwait(false);
                try
                {
                    // Cancellation is not caught here, so a cancelled install sends no
                    // IsInOperation: false message from this job.
                    await _installer.InstallAsync(item.PublishedFileId, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed install ends the item's operation and is reported like a failed load.
                    await _dispatcher.RunAsync(() =>
                    {
                        _messenger.Send(new ModOperationStateMessage(item.PublishedFileId, IsInOperation: false));
                        _messenger.Send(new ModsOperationErrorMessage(ex.Message));
                        _messenger.Send(new ModsStatusUpdatedMessage("Error"));
                    }).ConfigureAwait(false);
                    return;
                }
                // Indexed only after a successful install.
                _luceneModsIndexService.IndexEntity(item);
                await _dispatcher.RunAsync(() =>
                {
                    _messenger.Send(new ModOperationStateMessage(item.PublishedFileId, IsInOperation: false));
                    _messenger.Send(new ModsUpdatedMessage(ModsUpdateType.Replace));
                    _messenger.Send(new ModsStatusUpdatedMessage("Installed"));
                }).ConfigureAwait(false);
            }, ct).AsTask();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike Install, a cancelled ct or a closed channel throws to the caller. Inside the job, an
    /// error from RemoveAsync propagates out of the job, and the store and index are left
    /// unchanged.
    /// </summary>
    public async Task Delete(WorkshopItem item, CancellationToken ct = default)
    {
        await _lockChannel.Writer.WriteAsync(async token =>
        {
            // Stops any running install first, then flags the item with IsNeedCancel before
            // removal.
            _installer.CancelCurrent();

            await _dispatcher.RunAsync(() => _messenger.Send(new ModOperationStateMessage(item.PublishedFileId, IsInOperation: false, IsNeedCancel: true))).ConfigureAwait(false);
            await _remover.RemoveAsync(item.PublishedFileId, item.InstallDirectory, token).ConfigureAwait(false);
            _modStore.WorkshopItems.Remove(item);
            _luceneModsIndexService.RemoveEntity(item.PublishedFileId);
            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ModOperationStateMessage(item.PublishedFileId, IsInOperation: false));
                _messenger.Send(new ModsUpdatedMessage(ModsUpdateType.Remove));
                _messenger.Send(new ModsStatusUpdatedMessage("Deleted"));
            }).ConfigureAwait(false);
        }, ct);
    }

    public List<WorkshopItem> GetBrokenMods()
    {
        // Snapshot copy, so callers can enumerate it while the store changes.
        return [.. _modStore.WorkshopItems.Where(i => !i.IsItemReady)];
    }

    public async Task Cancel(CancellationToken ct = default)
    {
        // Runs before the check, so an in-flight install is cancelled even when no load is active.
        _installer.CancelCurrent();

        var cts = _cts;
        if (cts is null || cts.IsCancellationRequested)
        {
            _logger.LogDebug("ModsManager: no active operation to cancel");
            return;
        }

        _logger.LogInformation("ModsManager: cancelling current operation");
        // Exceptions from Cancel, such as on a disposed source, are swallowed; the status message
        // is still sent.
        try { cts.Cancel(); } catch { }
        await _dispatcher.RunAsync(() => _messenger.Send(new ModsStatusUpdatedMessage("Cancelling..."))).ConfigureAwait(false);
    }

    public async Task<WorkshopItem> GetWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default)
    {
        return await _steamWorkshopService.GetWorkshopItemAsync(publishedFileId);
    }

    public async Task<List<WorkshopItem>> GetWorkshopItemsAsync(List<ulong> publishedFileId, CancellationToken ct = default)
    {
        return await _steamWorkshopService.GetWorkshopItemsByIdsAsync(publishedFileId,ct);
    }

    public void SubscribeEvents()
    {
        _steamWorkshopService.DownloadProgress += OnItemDownloadProgressChanged;
    }

    private void OnItemDownloadProgressChanged(object? sender, DownloadProgressEventArgs e)
    {
        // Sent on the thread that raised the event, not through the dispatcher.
        _messenger.Send(new ModDownloadProgressMessage(
            e.PublishedFileId,
            e.IsDownloading,
            e.IsInstalled,
            e.BytesDownloaded,
            e.BytesTotal));
    }

    /// <summary>Builds local mod items from settings.AdditionalMods (folders whose name starts with @ and that contain an Addons folder).</summary>
    private List<WorkshopItem> BuildLocalModItems()
    {
        var settings = _settingsStore.Settings;
        // Null settings or an empty list give no local items.
        if (settings?.AdditionalMods is not { Count: > 0 })
            return [];
        var disabled = settings.DisabledLocalMods ?? [];
        // Validity is checked before Distinct, so every spelling of a path hits the disk, and the
        // first spelling is kept: "D:\Mods\@CF" and "d:\mods\@cf" yield one item.
        return settings.AdditionalMods
            .Where(p => !string.IsNullOrWhiteSpace(p) && IsValidModFolder(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                var w = WorkshopItem.FromLocalFolder(p);
                // The item is disabled when its path matches a DisabledLocalMods entry, ignoring
                // case.
                w.IsEnabledForLaunch = !disabled.Any(d => string.Equals(d, p, StringComparison.OrdinalIgnoreCase));
                return w;
            })
            .ToList();
    }

    /// <summary>
    /// Valid mod root folder: starts with @ and has Addons folder (standard DayZ mod structure).
    /// </summary>
    private static bool IsValidModFolder(string folderPath)
    {
        var name = System.IO.Path.GetFileName(folderPath);
        // A trailing separator makes GetFileName return empty, so "D:\Mods\@CF\" is rejected;
        // "D:\Mods\CF" fails the @ test.
        if (string.IsNullOrEmpty(name) || !name.StartsWith('@'))
            return false;
        return System.IO.Directory.Exists(System.IO.Path.Combine(folderPath, "Addons"));
    }

    private void ResetCts(CancellationToken externalCt)
    {
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
    }

    private void SetLoadingState(bool isLoading, bool isRefresh)
    {
        // Skips repeated transitions so no duplicate state message is sent.
        if (IsLoading == isLoading) return;

        IsLoading = isLoading;

        _dispatcher.Run(() =>
            _messenger.Send(new ModsLoadingStateChangedMessage(isLoading, IsRefresh: isRefresh)));

        _logger.LogDebug("Mods loading state changed: {IsLoading} (refresh={Refresh})", isLoading, isRefresh);
    }

    private Task ExecuteLockTask(Func<CancellationToken, Task> task, CancellationToken ct)
    {
        return task(ct);
    }

    public void Dispose()
    {
        // Cancelling the pool token first stops running jobs; completing the writer makes later
        // Install calls return false and Delete calls throw.
        _lockCts.Cancel();
        _lockChannel.Writer.TryComplete();
        _opSemaphore.Dispose();
        _lockCts.Dispose();
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
