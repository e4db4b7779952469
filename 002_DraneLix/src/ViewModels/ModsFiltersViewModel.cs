/*
 * Keeps summary counts for the mod filter panel in step with the mod store's workshop items, and
 * runs the panel's reset, refresh, unsubscribe-all and remove-selected commands. The constructor
 * hooks the item collection and each item's PropertyChanged, so every relevant change recomputes
 * the stats on the UI dispatcher. The store's removal-selection event feeds SelectedModsCount in
 * the same way. Three busy flags combine into IsBusy and CanRemoveSelected, which gate the
 * long-running commands. Both bulk commands finish by calling RefreshAsync, so the manager reloads
 * the mods before their own busy flag clears.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Managers;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;
using DraneLix.Windows;

namespace DraneLix.ViewModels
{
    public partial class ModsFiltersViewModel : ObservableObject
    {
        private readonly ModStore _modStore;
        private readonly ModsFilterStore _filterStore;
        private readonly ISteamWorkshopService _workshop;
        private readonly IModsManager _modsManager;

        /// <summary>
        /// Exposes the store's own filter instance, so a change made through this property is seen
        /// by everything else that reads the store.
        /// </summary>
        public ModsFilter Filter => _filterStore.Filter;

        [ObservableProperty]
        private int installedModsCount;

        [ObservableProperty]
        private int outdatedModsCount;

        [ObservableProperty]
        private long totalSizeBytes;

        [ObservableProperty]
        private int loadingModsCount;

        [ObservableProperty]
        private int waitingUpdateModsCount;

        [ObservableProperty]
        private int errorModsCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanRemoveSelected))]
        private int selectedModsCount;

        [ObservableProperty]
        private bool isStatusesExpanded = true;

        [ObservableProperty]
        private bool isSizeExpanded = true;

        [ObservableProperty]
        private bool isUpdatedExpanded = true;
        /// <summary>
        /// The "up to" size buckets are cumulative and overlap. A 5 MB item counts toward the 10,
        /// 100 and 1000 MB buckets but not the 1 MB one, while the over-1000 bucket is disjoint
        /// from all of them.
        /// </summary>
        [ObservableProperty]
        private int sizeUpTo1MbCount;

        [ObservableProperty]
        private int sizeUpTo10MbCount;

        [ObservableProperty]
        private int sizeUpTo100MbCount;

        [ObservableProperty]
        private int sizeUpTo1000MbCount;

        [ObservableProperty]
        private int sizeOver1000MbCount;
        /// <summary>
        /// The day buckets are cumulative in the same way: an item updated 3 days ago counts in the
        /// 7- and 30-day buckets.
        /// </summary>
        [ObservableProperty]
        private int updatedLast1DCount;

        [ObservableProperty]
        private int updatedLast7DCount;

        [ObservableProperty]
        private int updatedLast30DCount;

        [ObservableProperty]
        private int updatedThisYearCount;
        /// <summary>
        /// Each busy flag notifies both computed properties, because neither of them has a backing
        /// field that could raise its own change.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy))]
        [NotifyPropertyChangedFor(nameof(CanRemoveSelected))]
        private bool isRefreshing;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy))]
        [NotifyPropertyChangedFor(nameof(CanRemoveSelected))]
        private bool isUnsubscribingAll;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy))]
        [NotifyPropertyChangedFor(nameof(CanRemoveSelected))]
        private bool isRemovingSelected;

        public bool IsBusy => IsRefreshing || IsUnsubscribingAll || IsRemovingSelected;

        /// <summary>
        /// Removal needs at least one selected mod and no running operation of any of the three
        /// kinds.
        /// </summary>
        public bool CanRemoveSelected => !IsBusy && SelectedModsCount > 0;

        public ModsFiltersViewModel(ModStore modStore, ModsFilterStore filterStore, ISteamWorkshopService workshop, IModsManager modsManager)
        {
            _modStore = modStore;
            _filterStore = filterStore;
            _workshop = workshop;
            _modsManager = modsManager;

            _modStore.WorkshopItems.CollectionChanged += OnWorkshopItemsChanged;
            // CollectionChanged only reports later changes, so items already in the store are
            // hooked here one by one.
            foreach (var item in _modStore.WorkshopItems)
            {
                SubscribeToItem(item);
            }

            // Computes the initial values, because no event will fire for the items already
            // loaded.
            ScheduleUpdateStats();
            ScheduleUpdateSelectedCount();

            // The selection lives in the store, not on the items, so item PropertyChanged events
            // never report it.
            _modStore.SelectedForRemovalChanged += (_, __) => ScheduleUpdateSelectedCount();
        }

        private void OnWorkshopItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A replace reports both lists: the old items are detached before the new ones are
            // attached, so no item is left holding a stale handler.
            if (e.OldItems != null)
            {
                foreach (WorkshopItem item in e.OldItems)
                {
                    UnsubscribeFromItem(item);
                }
            }

            if (e.NewItems != null)
            {
                foreach (WorkshopItem item in e.NewItems)
                {
                    SubscribeToItem(item);
                }
            }

            ScheduleUpdateStats();
        }

        private void SubscribeToItem(WorkshopItem item)
        {
            item.PropertyChanged += OnItemPropertyChanged;
        }

        private void UnsubscribeFromItem(WorkshopItem item)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these properties feed UpdateStats, so other item changes skip the full recount.
            if (e.PropertyName == nameof(WorkshopItem.IsInstalled)
                || e.PropertyName == nameof(WorkshopItem.IsOutdated)
                || e.PropertyName == nameof(WorkshopItem.IsDownloading)
                || e.PropertyName == nameof(WorkshopItem.IsSubscribed)
                || e.PropertyName == nameof(WorkshopItem.FileSize)
                || e.PropertyName == nameof(WorkshopItem.TimeUpdated))
            {
                ScheduleUpdateStats();
            }
        }

        /// <summary>
        /// Runs UpdateStats inline when already on the UI thread or when there is no WPF
        /// application dispatcher. Otherwise it queues the work, so the generated setters raise
        /// their notifications on the UI thread. Any exception is swallowed and the stats keep
        /// their old values.
        /// </summary>
        private void ScheduleUpdateStats()
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    UpdateStats();
                    return;
                }

                dispatcher.InvokeAsync(UpdateStats);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same dispatch pattern as ScheduleUpdateStats for the selected count, which the
        /// store reports as SelectedForRemovalCount.
        /// </summary>
        private void ScheduleUpdateSelectedCount()
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    SelectedModsCount = _modStore.SelectedForRemovalCount;
                    return;
                }

                dispatcher.InvokeAsync(() => SelectedModsCount = _modStore.SelectedForRemovalCount);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recounts every statistic from scratch with one pass over the items per property, so its
        /// cost grows with item count times the number of buckets.
        /// </summary>
        private void UpdateStats()
        {
            var items = _modStore.WorkshopItems;

            // Captured once, so all date buckets compare against the same instant in local time.
            var now = DateTime.Now;
            InstalledModsCount = items.Count(x => x.IsInstalled);
            OutdatedModsCount = items.Count(x => x.IsOutdated);
            // The total size sums only installed items, while the size buckets below count every
            // item whatever its state.
            TotalSizeBytes = items.Where(x => x.IsInstalled).Sum(x => x.FileSize);

            LoadingModsCount = items.Count(x => x.IsDownloading);
            WaitingUpdateModsCount = OutdatedModsCount;
            // An error here means subscribed but neither installed nor downloading.
            ErrorModsCount = items.Count(x => x.IsSubscribed && !x.IsInstalled && !x.IsDownloading);

            SizeUpTo1MbCount = items.Count(x => x.FileSize <= 1L * 1024 * 1024);
            SizeUpTo10MbCount = items.Count(x => x.FileSize <= 10L * 1024 * 1024);
            SizeUpTo100MbCount = items.Count(x => x.FileSize <= 100L * 1024 * 1024);
            SizeUpTo1000MbCount = items.Count(x => x.FileSize <= 1000L * 1024 * 1024);
            SizeOver1000MbCount = items.Count(x => x.FileSize > 1000L * 1024 * 1024);

            UpdatedLast1DCount = items.Count(x => x.TimeUpdated >= now.AddDays(-1));
            UpdatedLast7DCount = items.Count(x => x.TimeUpdated >= now.AddDays(-7));
            UpdatedLast30DCount = items.Count(x => x.TimeUpdated >= now.AddDays(-30));
            // Compares calendar years, not a rolling window. Just after midnight on January 1, an
            // item updated on December 31 counts in the 1-day bucket but not in this one.
            UpdatedThisYearCount = items.Count(x => x.TimeUpdated.Year == now.Year);

            // Passes the tags of all items, duplicates included, so the filter's tag choices
            // follow the current items.
            _filterStore.Filter.UpdateAvailableTags(items.SelectMany(x => x.Tags));
        }

        [RelayCommand]
        private void Reset()
        {
            _filterStore.Filter.Reset();
        }

        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task RefreshAsync()
        {
            // Also guards direct calls from the other commands, which bypass the generated
            // command's concurrency check.
            if (IsRefreshing)
                return;

            try
            {
                IsRefreshing = true;

                // The manager reloads the subscriptions and the local mod folders, prunes the
                // removal selection and re-indexes the mods for search.
                await _modsManager.LoadMods(true);
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally, so a failed LoadMods, whose exception is swallowed above,
                // never leaves the panel stuck busy.
                IsRefreshing = false;
            }
        }

        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task UnsubscribeAllAsync()
        {
            if (IsBusy)
                return;

            // Centers the dialog on the main window when there is one, otherwise on the screen.
            var confirmWindow = new UnsubscribeAllModsWindow();
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner != null)
            {
                confirmWindow.Owner = owner;
                confirmWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            else
            {
                confirmWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            }

            // ShowDialog returns a nullable bool, so only an explicit true goes ahead and both
            // false and null cancel.
            if (confirmWindow.ShowDialog() != true)
                return;

            // This check comes after confirmation, so with an uninitialized workshop the command
            // ends silently once the user has said yes.
            if (!_workshop.IsInitialized)
                return;

            // Id 0 is skipped, and Distinct keeps an item listed twice from being unsubscribed
            // twice.
            var ids = _modStore.WorkshopItems
                .Where(x => x.IsSubscribed && x.PublishedFileId != 0)
                .Select(x => x.PublishedFileId)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
                return;

            try
            {
                IsUnsubscribingAll = true;

                foreach (var id in ids)
                {
                    // Each unsubscribe has its own try, so one failed id doesn't stop the rest.
                    try
                    {
                        await _workshop.UnsubscribeWorkshopItemAsync(id);
                    }
                    catch (Exception)
                    {
                    }
                }

                // RefreshAsync checks only IsRefreshing, so it runs even though IsUnsubscribingAll
                // is still true here.
                await RefreshAsync();
            }
            finally
            {
                IsUnsubscribingAll = false;
            }
        }

        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task RemoveSelectedAsync()
        {
            if (IsBusy)
                return;

            if (!_workshop.IsInitialized)
                return;

            // Uses the live id collection directly when it is already a set, otherwise copies it.
            // It is only used for membership tests while gathering directories.
            var selectedSet = _modStore.SelectedForRemovalIds as ISet<ulong> ?? new HashSet<ulong>(_modStore.SelectedForRemovalIds);

            var ids = _modStore.GetSelectedForRemovalIdsSnapshot()
                .Where(x => x != 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
                return;

            // Install directories are taken from the items as they are before any unsubscribe
            // runs. If an id appears on several items, the last non-blank directory wins.
            var installDirsById = new Dictionary<ulong, string>(ids.Count);
            foreach (var it in _modStore.WorkshopItems)
            {
                var id = it.PublishedFileId;
                if (id == 0 || !selectedSet.Contains(id))
                    continue;

                // An item with a blank install directory is only unsubscribed, and nothing is
                // deleted from disk for it.
                if (!string.IsNullOrWhiteSpace(it.InstallDirectory))
                    installDirsById[id] = it.InstallDirectory;
            }

            try
            {
                IsRemovingSelected = true;

                foreach (var id in ids)
                {
                    try
                    {
                        // The folder is deleted only after the unsubscribe call completes. If that
                        // call throws, the outer catch skips the deletion and moves on to the next
                        // id.
                        await _workshop.UnsubscribeWorkshopItemAsync(id);

                        if (installDirsById.TryGetValue(id, out var dir) && Directory.Exists(dir))
                        {
                            try
                            {
                                Directory.Delete(dir, recursive: true);
                            }
                            catch (IOException)
                            {
                                // An IOException gets a single retry after a 200 ms pause. A
                                // second failure, or any other exception type, falls to the outer
                                // catch and the folder stays.
                                await Task.Delay(200);
                                Directory.Delete(dir, recursive: true);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Clears the selection for every id that was tried, including ids whose
                // unsubscribe or delete failed.
                _modStore.ClearSelectedForRemoval(ids);

                await RefreshAsync();
            }
            finally
            {
                IsRemovingSelected = false;
            }
        }

        [RelayCommand]
        private void ToggleStatuses()
        {
            IsStatusesExpanded = !IsStatusesExpanded;
        }

        [RelayCommand]
        private void ToggleSize()
        {
            IsSizeExpanded = !IsSizeExpanded;
        }

        [RelayCommand]
        private void ToggleUpdated()
        {
            IsUpdatedExpanded = !IsUpdatedExpanded;
        }

    }
}
