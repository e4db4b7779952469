/*
 * Backs a grid of workshop mods by exposing the shared ModStore collection through a filtered
 * collection view. It loads local subscriptions into that collection once and runs details,
 * install, delete and open commands on single rows. The filter reads search text and status, size
 * and update-time toggles from ModsFilterStore. The view is refreshed when that store, the
 * collection or a filter-relevant item property changes. Install and delete share one lock and one
 * cancellation source, so only the newest install is tracked and deleting that mod cancels it.
 * Download progress is marshalled to the UI dispatcher and copied onto the matching row.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.Steamworks;
using DraneLix.Utils;

namespace DraneLix.ViewModels
{
    public sealed partial class ModsGridViewModel : ObservableObject
    {
        private readonly ModStore modStore;
        private readonly ISteamWorkshopService workshop;
        /// <summary>
        /// Guards _installCts and InstallingModId as a pair, in both InstallModAsync and
        /// DeleteModAsync.
        /// </summary>
        private readonly object _installSync = new();
        /// <summary>
        /// Lets only one EnsureLoadedAsync perform the load at a time; a caller that waits then
        /// sees _loadedOnce already set.
        /// </summary>
        private readonly SemaphoreSlim _loadGate = new(1, 1);

        private readonly ModsFilterStore _filterStore;

        /// <summary>
        /// Set only after a successful load, so a call that returns early or throws leaves it false
        /// and a later call tries again.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Cancellation source of the install held in InstallingModId, or null when none is
        /// tracked; an install's finally block compares its own source to this one to decide
        /// whether it still owns the cleanup.
        /// </summary>
        private CancellationTokenSource? _installCts;

        /// <summary>
        /// Id of the mod being deleted, or 0 when no delete is running; reset in DeleteModAsync's
        /// finally.
        /// </summary>
        [ObservableProperty]
        private ulong deletingModId;

        /// <summary>
        /// Id of the tracked install, or 0 when none; written only while holding _installSync.
        /// </summary>
        [ObservableProperty]
        private ulong installingModId;

        /// <summary>
        /// Row whose details panel is open, kept in step by ToggleModDetails and RefreshRowAsync.
        /// </summary>
        [ObservableProperty]
        private WorkshopItem? selectedMod;


        public ModsGridViewModel(ModStore modStore, ISteamWorkshopService workshop, ModsFilterStore filterStore)
        {
            this.modStore = modStore;
            this.workshop = workshop;
            _filterStore = filterStore;

            // Holds the store's own collection instance, so items the store loads or replaces
            // appear in this view.
            WorkshopItems = modStore.WorkshopItems;
            // WPF shares the default view among all bindings to the same collection, so the Filter
            // set here applies to each of them.
            WorkshopItemsView = CollectionViewSource.GetDefaultView(WorkshopItems);
            WorkshopItemsView.Filter = FilterWorkshopItem;
            // Any property change on the filter store, whatever its name, re-runs the filter.
            _filterStore.PropertyChanged += (_, __) => RefreshView();

            WorkshopItems.CollectionChanged += OnWorkshopItemsChanged;
            // Items already present at construction are hooked here; later additions are hooked
            // through OnWorkshopItemsChanged.
            foreach (var item in WorkshopItems)
                SubscribeToItem(item);

            this.workshop.DownloadProgress += OnWorkshopDownloadProgress;
        }

        public ObservableCollection<WorkshopItem> WorkshopItems { get; }

        public ICollectionView WorkshopItemsView { get; }

        [RelayCommand]
        private void ToggleModDetails(WorkshopItem? item)
        {
            if (item == null)
                return;

            if (item.IsDetailsExpanded)
            {
                item.IsDetailsExpanded = false;
                if (ReferenceEquals(SelectedMod, item))
                    SelectedMod = null;
                return;
            }

            foreach (var wi in WorkshopItems)
                wi.IsDetailsExpanded = false;

            item.IsDetailsExpanded = true;
            SelectedMod = item;
        }

        [RelayCommand]
        private void ToggleSelectedForRemoval(WorkshopItem? item)
        {
            if (item == null)
                return;

            item.IsSelectedForRemoval = !item.IsSelectedForRemoval;
        }

        public async Task EnsureLoadedAsync()
        {
            // Double-checked flag: this first check skips the gate after a success, and the check
            // inside catches a load that finished while this call was waiting.
            if (_loadedOnce)
                return;

            await _loadGate.WaitAsync();
            try
            {
                if (_loadedOnce)
                return;

                // Without an initialized workshop service or an application dispatcher, the call
                // returns with nothing loaded and _loadedOnce still false.
                if (!workshop.IsInitialized)
                    return;

                var subs = await workshop.GetLocalSubscriptionsWithDetailsAsync(50);
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null) return;

                // The collection is bound to the UI, so it is cleared and refilled on the
                // dispatcher thread. Items are added sorted by title, ignoring case, so "beta" and
                // "Alpha" end up as Alpha, beta.
                await dispatcher.InvokeAsync(() =>
                {
                    modStore.WorkshopItems.Clear();
                    foreach (var m in subs.OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase))
                        modStore.WorkshopItems.Add(m);

                    // Runs after the refill so it sees the new set of items.
                    modStore.PruneSelectionToExistingItems();
                });

                _loadedOnce = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                _loadGate.Release();
            }
        }

        /// <summary>
        /// Keeps item handlers matched to collection membership by unhooking removed items and
        /// hooking added ones. An indexer replace, as in RefreshRowAsync, reports both the old and
        /// the new instance.
        /// </summary>
        private void OnWorkshopItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handle items being added/removed
            if (e.OldItems != null)
            {
                foreach (WorkshopItem item in e.OldItems)
                    UnsubscribeFromItem(item);
            }

            if (e.NewItems != null)
            {
                foreach (WorkshopItem item in e.NewItems)
                    SubscribeToItem(item);
            }

            RefreshView();
        }

        private void SubscribeToItem(WorkshopItem item)
        {
            item.PropertyChanged += OnItemPropertyChanged;
        }

        private void UnsubscribeFromItem(WorkshopItem item)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Refresh for the properties the filters depend on
            if (e.PropertyName == nameof(WorkshopItem.Title) || 
                e.PropertyName == nameof(WorkshopItem.IsInstalled) || 
                e.PropertyName == nameof(WorkshopItem.IsOutdated) ||
                e.PropertyName == nameof(WorkshopItem.IsDownloading) ||
                e.PropertyName == nameof(WorkshopItem.IsSubscribed))
            {
                RefreshView();
            }
        }

        /// <summary>
        /// Refreshes at once when already on the UI thread or when there is no application
        /// dispatcher; otherwise queues the refresh on the dispatcher without awaiting it.
        /// </summary>
        private void RefreshView()
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.CheckAccess())
                {
                    WorkshopItemsView.Refresh();
                    return;
                }

                _ = dispatcher.InvokeAsync(() => WorkshopItemsView.Refresh());
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Filter groups combine with AND, while the toggles inside one group combine with OR, and
        /// a group with no toggle set lets every item through. With SizeUpTo10Mb and SizeOver1000Mb
        /// set, a 5 MB item passes and a 50 MB item is hidden.
        /// </summary>
        private bool FilterWorkshopItem(object obj)
        {
            if (obj is not WorkshopItem item)
                return false;

            // Search is a case-insensitive substring match on the trimmed text; while a search is
            // active, an item with a blank title is hidden.
            var search = _filterStore.SearchText?.Trim();
            if (!string.IsNullOrWhiteSpace(search))
            {
                if (string.IsNullOrWhiteSpace(item.Title) ||
                    item.Title.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            var anyStatusFilter = _filterStore.StatusLoading || _filterStore.StatusWaitingUpdate || _filterStore.StatusError || _filterStore.StatusInstalled;
            if (anyStatusFilter)
            {
                // StatusError matches an item that is subscribed but neither installed nor
                // downloading.
                var isDownloaded = item.IsSubscribed && !item.IsInstalled && !item.IsDownloading;

                var allowed = false;
                if (_filterStore.StatusLoading && item.IsDownloading) allowed = true;
                if (_filterStore.StatusWaitingUpdate && item.IsOutdated) allowed = true;
                if (_filterStore.StatusError && isDownloaded) allowed = true;
                if (_filterStore.StatusInstalled && item.IsInstalled) allowed = true;

                if (!allowed)
                    return false;
            }

            // Thresholds are in bytes with 1 MB as 1024 * 1024, so 10 MB is 10485760 bytes. Bounds
            // are inclusive and cumulative: SizeUpTo100Mb alone also passes a 500 KB item.
            var sizeBytes = item.FileSize;
            var anySizeFilter =
                _filterStore.SizeUpTo1Mb || _filterStore.SizeUpTo10Mb ||
                _filterStore.SizeUpTo100Mb || _filterStore.SizeUpTo1000Mb ||
                _filterStore.SizeOver1000Mb;

            if (anySizeFilter)
            {
                var allowed = false;
                if (_filterStore.SizeUpTo1Mb && sizeBytes <= 1L * 1024 * 1024) allowed = true;
                if (_filterStore.SizeUpTo10Mb && sizeBytes <= 10L * 1024 * 1024) allowed = true;
                if (_filterStore.SizeUpTo100Mb && sizeBytes <= 100L * 1024 * 1024) allowed = true;
                if (_filterStore.SizeUpTo1000Mb && sizeBytes <= 1000L * 1024 * 1024) allowed = true;
                if (_filterStore.SizeOver1000Mb && sizeBytes > 1000L * 1024 * 1024) allowed = true;

                if (!allowed)
                    return false;
            }

            // Day windows count back from the current local time, not from midnight, while
            // UpdatedThisYear compares only the calendar year. An item updated 3 days ago passes
            // UpdatedLast7D but not UpdatedLast1D.
            var anyUpdatedFilter = _filterStore.UpdatedLast1D || _filterStore.UpdatedLast7D || _filterStore.UpdatedLast30D || _filterStore.UpdatedThisYear;
            if (anyUpdatedFilter)
            {
                var lastUpdated = item.TimeUpdated;
                var now = DateTime.Now;

                var allowed = false;
                if (_filterStore.UpdatedLast1D && lastUpdated >= now.AddDays(-1)) allowed = true;
                if (_filterStore.UpdatedLast7D && lastUpdated >= now.AddDays(-7)) allowed = true;
                if (_filterStore.UpdatedLast30D && lastUpdated >= now.AddDays(-30)) allowed = true;
                if (_filterStore.UpdatedThisYear && lastUpdated.Year == now.Year) allowed = true;

                if (!allowed)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Concurrent runs are allowed so an install of another mod can start while one is running;
        /// the newer install takes over and the older one's token is cancelled.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task InstallModAsync(WorkshopItem? item)
        {
            if (item is null) return;

            if (item.IsDetailsExpanded)
                item.IsDetailsExpanded = false;

            var newId = item.PublishedFileId;

            CancellationTokenSource? oldCts = null;
            CancellationTokenSource cts;

            // A repeat request for the mod already being installed is ignored. Otherwise the
            // previous source is kept for cancelling and a fresh one becomes current.
            lock (_installSync)
            {
                if (InstallingModId == newId && _installCts != null)
                    return;

                if (_installCts != null)
                    oldCts = _installCts;

                cts = new CancellationTokenSource();
                _installCts = cts;
                InstallingModId = newId;
            }

            try
            {
                // The superseded source is cancelled and disposed outside the lock.
                if (oldCts != null)
                {
                    try { oldCts.Cancel(); } catch { }
                    oldCts.Dispose();
                }
                var ct = cts.Token;

                // Subscribe and download both take the token, so a newer install or a delete can
                // stop either step; the row is re-fetched only after both have completed.
                await workshop.SubscribeWorkshopItemAsync(newId, ct);
                await workshop.DownloadWorkshopItemAsync(newId, ct);

                await RefreshRowAsync(newId);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleanup happens only if this call's source is still current; if a newer install
                // or a delete replaced it, the newer owner's state is left alone.
                lock (_installSync)
                {
                    if (ReferenceEquals(_installCts, cts))
                    {
                        InstallingModId = 0;
                        _installCts?.Dispose();
                        _installCts = null;
                    }
                }
            }
        }

        [RelayCommand]
        private void OpenModFolder(WorkshopItem? item)
        {
            if (item is null) return;

            try
            {
                // With shell execute the folder path opens in the system's default handler;
                // nothing happens if the path is blank or the folder does not exist.
                if (!string.IsNullOrWhiteSpace(item.InstallDirectory) && Directory.Exists(item.InstallDirectory))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = item.InstallDirectory,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private void OpenWorkshopPage(WorkshopItem? item)
        {
            if (item is null) return;

            try
            {
                // The page address is built from PublishedFileId, and any exception from opening
                // it is ignored.
                ExternalLink.TryOpen($"https://steamcommunity.com/sharedfiles/filedetails/?id={item.PublishedFileId}", window: null, useClickDebounce: false);
            }
            catch { /* ignore */ }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task DeleteModAsync(WorkshopItem? item)
        {
            // Marks the row as deleting, cancels a matching tracked install, unsubscribes, removes
            // the install folder and then re-fetches the row. Any failure is swallowed, and
            // DeletingModId returns to 0 in every case.
            if (item is null) return;

            var id = item.PublishedFileId;

            try
            {
                DeletingModId = id;

                // Deleting the mod that is installing cancels the install. That install's finally
                // block then finds _installCts changed and skips its own cleanup.
                lock (_installSync)
                {
                    if (InstallingModId == id)
                    {
                        _installCts?.Cancel();
                        InstallingModId = 0;
                        _installCts?.Dispose();
                        _installCts = null;
                    }
                }

                await workshop.UnsubscribeWorkshopItemAsync(id);

                // The local folder is removed after the unsubscribe; an IOException gets one retry
                // after 200 ms, and a second failure goes to the outer catch.
                if (!string.IsNullOrWhiteSpace(item.InstallDirectory) && Directory.Exists(item.InstallDirectory))
                {
                    try
                    {
                        Directory.Delete(item.InstallDirectory, recursive: true);
                    }
                    catch (IOException)
                    {
                        await Task.Delay(200);
                        Directory.Delete(item.InstallDirectory, recursive: true);
                    }
                }

                await RefreshRowAsync(id);
            }
            catch (Exception)
            {
            }
            finally
            {
                DeletingModId = 0;
            }
        }

        /// <summary>
        /// Fetches fresh details for one id and swaps them in by index, doing nothing if the fetch
        /// returns null or the id is no longer listed. The swap raises a Replace change, so
        /// OnWorkshopItemsChanged rehooks handlers and refreshes the view, and SelectedMod moves to
        /// the new instance.
        /// </summary>
        private async Task RefreshRowAsync(ulong publishedFileId)
        {
            var updated = await workshop.GetWorkshopItemAsync(publishedFileId);
            if (updated is null)
                return;

            // Replace the existing instance to force full visual tree refresh
            var index = IndexOfById(publishedFileId);
            if (index >= 0)
            {
                var wasSelected = ReferenceEquals(WorkshopItems[index], selectedMod);
                WorkshopItems[index] = updated;
                if (wasSelected)
                    SelectedMod = updated;
            }
        }

        /// <summary>
        /// Linear scan that returns the first index with this id, or -1 if there is none.
        /// </summary>
        private int IndexOfById(ulong id)
        {
            for (var i = 0; i < WorkshopItems.Count; i++)
            {
                if (WorkshopItems[i].PublishedFileId == id)
                    return i;
            }
            return -1;
        }

        private void OnWorkshopDownloadProgress(object? sender, DownloadProgressEventArgs e)
        {
            // Ensure properties are updated on UI thread so the progress bar animates in real time.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
                return;

            // The update is queued without awaiting it, and progress for an id that is not in the
            // list is dropped.
            _ = dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var index = IndexOfById(e.PublishedFileId);
                    if (index < 0)
                        return;

                    var row = WorkshopItems[index];
                    row.IsDownloading = e.IsDownloading;
                    row.IsInstalled = e.IsInstalled;
                    row.DownloadBytesDownloaded = e.BytesDownloaded;
                    row.DownloadBytesTotal = e.BytesTotal;
                }
                catch { /* ignore */ }
            });
        }
    }
}
