/*
 * Keeps a filtered, sorted copy of the shared mod list for a grid and runs per-mod commands
 * against it. Changes to the filter, to the store's collection, or to certain item properties
 * rebuild DisplayedMods: a snapshot is filtered and sorted on a background thread, then diffed
 * into the displayed collection on the UI dispatcher. Install and delete record the busy mod id,
 * call the manager, then swap that row for a fresh item fetched from the manager. Messenger
 * messages track which mods are in an operation, which gates both commands, and push download
 * progress into the matching item. Load must be called to hook items already in the store, since
 * the constructor only hooks items added later.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using DraneLix.DTO;
using DraneLix.Managers;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.Filter;
using DraneLix.Services.stores;
using DraneLix.utils;
using DraneLix.utils.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace DraneLix.ViewModels.ModManager;

public partial class ModsGridViewModel : ObservableObject
{
    private readonly IUiDispatcher _dispatcher;
    private readonly ModsFilterStore _filterStore;
    private readonly IMessenger _messenger;
    private readonly IModsFilterService _modsFilterService;
    private readonly IModsManager _modsManager;
    private readonly SettingsStore _settingsStore;
    private readonly SettingsService _settingsService;
    // Ids of the mods the manager reports in an operation; their Install and Delete are disabled.
    private readonly HashSet<ulong> _modsInOperation = [];

    /// <summary>
    /// Id of the mod whose delete is running, 0 when none; a second concurrent delete overwrites
    /// it.
    /// </summary>
    [ObservableProperty] private ulong _deletingModId;

    [ObservableProperty] private ulong _installingModId;

    [ObservableProperty] private WorkshopItem? _selectedMod;
    [ObservableProperty] private ObservableCollection<WorkshopItem> _displayedMods;

    /// <summary>
    /// The store's own collection, shared with other view models; DisplayedMods holds the same item
    /// instances except rows swapped by RefreshRowAsync.
    /// </summary>
    public ObservableCollection<WorkshopItem> WorkshopItems { get; }
    
    public ModsGridViewModel(
        IUiDispatcher dispatcher,
        IMessenger messenger,
        ModStore modStore,
        ModsFilterStore filterStore,
        IModsManager modsManager,
        IModsFilterService modsFilterService,
        SettingsStore settingsStore,
        SettingsService settingsService)
    {
        _filterStore = filterStore;
        _dispatcher = dispatcher;
        _modsManager = modsManager;
        _modsFilterService = modsFilterService;
        _messenger = messenger;
        _settingsStore = settingsStore;
        _settingsService = settingsService;
        WorkshopItems = modStore.WorkshopItems;
        DisplayedMods = new ObservableCollection<WorkshopItem>();

        // Any property change on the filter object rebuilds the rows; the returned task is
        // discarded rather than awaited.
        _filterStore.Filter.PropertyChanged += (_, _) => _ = RefreshRows();
        WorkshopItems.CollectionChanged += OnWorkshopItemsChanged;
        
        _messenger.Register<ModDownloadProgressMessage>(
            this,
            OnSteamWorkshopServiceDownloadProgress);
        // Besides updating the set, both commands re-query CanRunModOperation so their buttons
        // enable or disable for that mod.
        _messenger.Register<ModOperationStateMessage>(this, (_, m) =>
        {
            if (m.IsInOperation) _modsInOperation.Add(m.PublishedFileId);
            else _modsInOperation.Remove(m.PublishedFileId);
            InstallModCommand.NotifyCanExecuteChanged();
            DeleteModCommand.NotifyCanExecuteChanged();
        });
    }
    
    public async Task VisibilityChanged(bool isVisible)
    {
        await _modsManager.LoadMods(false);
    }
    
    /// <summary>
    /// Hooks items present before construction; OnWorkshopItemsChanged hooks items added
    /// afterwards.
    /// </summary>
    public async Task Load()
    {
        foreach (var item in WorkshopItems)
        {
            SubscribeToItem(item);
        }
    }
    
    [RelayCommand]
    private void ToggleModDetails(WorkshopItem? item)
    {
        if (item is null) return;

        // Keeps at most one item expanded; collapsing clears the selection only when the collapsed
        // item was the selected one.
        if (item.IsDetailsExpanded)
        {
            item.IsDetailsExpanded = false;
            if (SelectedMod == item)
                SelectedMod = null;
        }
        else
        {
            foreach (var i in WorkshopItems)
                i.IsDetailsExpanded = false;
            item.IsDetailsExpanded = true;
            SelectedMod = item;
        }
    }

    [RelayCommand]
    private async Task ToggleSelectedForRemoval(WorkshopItem? item)
    {
        if (item is null)
            return;

        // Local mods toggle and persist launch enablement, while workshop mods only toggle removal
        // selection in memory.
        if (item.IsLocal)
        {
            item.IsEnabledForLaunch = !item.IsEnabledForLaunch;
            await PersistLocalModEnabledStateAsync(item);
            return;
        }

        item.IsSelectedForRemoval = !item.IsSelectedForRemoval;
    }

    /// <summary>
    /// Settings keep a list of disabled local mod paths matched case-insensitively, so "C:\Mods\A"
    /// and "c:\mods\a" count as one entry; enabling removes the stored spelling and disabling adds
    /// the path only once.
    /// </summary>
    private async Task PersistLocalModEnabledStateAsync(WorkshopItem item)
    {
        var settings = _settingsStore.Settings;
        if (settings is null) return;

        var path = item.InstallDirectory;
        if (string.IsNullOrWhiteSpace(path)) return;

        var disabled = settings.DisabledLocalMods;
        var existing = disabled.FirstOrDefault(m =>
            string.Equals(m, path, StringComparison.OrdinalIgnoreCase));

        if (item.IsEnabledForLaunch)
        {
            if (existing is not null) disabled.Remove(existing);
        }
        else
        {
            if (existing is null) disabled.Add(path);
        }

        // Save failures are swallowed, so the in-memory toggle and list change stay even when
        // nothing reaches storage.
        try { await _settingsService.SaveAsync(settings); } catch { }
    }

    private void OnWorkshopItemsChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed items are unhooked before new ones are hooked, so a replaced item stops
        // triggering rebuilds.
        if (e.OldItems is not null)
            foreach (WorkshopItem item in e.OldItems)
                UnsubscribeFromItem(item);

        if (e.NewItems is not null)
            foreach (WorkshopItem item in e.NewItems)
                SubscribeToItem(item);

        RefreshRows();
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
        // Only these properties affect filtering or ordering; download byte counts don't, so
        // progress ticks alone never rebuild the rows.
        if (e.PropertyName is "Title" or "IsInstalled" or "IsOutdated" or "IsDownloading" or "IsSubscribed")
            RefreshRows();
    }
    
    private async Task RefreshRows()
    {
        // Copied on the calling thread so the background task never enumerates the live
        // collection.
        var items = new List<WorkshopItem>(WorkshopItems);
        List<WorkshopItem> filtered = [];

        await Task.Run(() =>
        {
            // The filter service sees at most 30 items per call; for example, 65 items are
            // filtered as 30, 30 and 5.
            foreach (var chunk in items.Chunk(30))
            {
                var c = _modsFilterService.Filter(chunk.ToList(), _filterStore.Filter);
                filtered.AddRange(c);
            }

            // Local mods first, then by title ignoring case.
            filtered = filtered
                .OrderBy(m => m.IsLocal ? 0 : 1)
                .ThenBy(m => m.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }); 
        
        await _dispatcher.RunAsync(() =>
        {
            // Rows are matched by key: local mods by "local:" plus install directory, workshop
            // mods by published file id.
            CollectionDiffer.ApplyDiffWithMove(
                DisplayedMods,
                filtered,
                item => item.IsLocal
                    ? "local:" + item.InstallDirectory
                    : item.PublishedFileId.ToString());
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Several mods may install at once; CanRunModOperation blocks only mods already in an
    /// operation.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true, CanExecute = nameof(CanRunModOperation))]
    private async Task InstallMod(WorkshopItem? item)
    {
        if (item is null)
            return;

        if (item.IsDetailsExpanded)
            item.IsDetailsExpanded = false;

        InstallingModId = item.PublishedFileId;
        try
        {
            await _modsManager.Install(item);
            await RefreshRowAsync(item.PublishedFileId);
        }
        finally
        {
            // Cleared only if no later install has replaced the id meanwhile.
            if (InstallingModId == item.PublishedFileId)
                InstallingModId = 0;
        }
    }
    
    [RelayCommand]
    private void OpenModFolder(WorkshopItem? item)
    {
        if (item is null) 
            return;
        
        try
        {
            if (!string.IsNullOrWhiteSpace(item.InstallDirectory) &&
                Directory.Exists(item.InstallDirectory))
            {
                // With shell execute the folder path opens in the system's default handler for
                // folders.
                var psi = new ProcessStartInfo
                {
                    FileName = item.InstallDirectory,
                    UseShellExecute = true
                };
                // The returned Process handle is disposed at once; it is null when no new process
                // was started.
                Process.Start(psi)?.Dispose();
            }
        }
        catch (Exception)
        {
            //ignore
        }
    }
    
    [RelayCommand]
    private void OpenWorkshopPage(WorkshopItem? item)
    {
        if (item is null) return;
        try
        {
            var url = $"https://steamcommunity.com/sharedfiles/filedetails/?id={item.PublishedFileId}";
            ExternalLink.TryOpen(url);
        }
        catch { }
    }
    
    [RelayCommand(AllowConcurrentExecutions = true, CanExecute = nameof(CanRunModOperation))]
    private async Task DeleteModAsync(WorkshopItem? item)
    {
        if (item is null)
            return;

        DeletingModId = item.PublishedFileId;
        try
        {
            // Failures are swallowed, and the row refresh is skipped because the exception jumps
            // past it.
            await _modsManager.Delete(item);
            await RefreshRowAsync(item.PublishedFileId);
        }
        catch (Exception)
        {
        }
        finally
        {
            if (DeletingModId == item.PublishedFileId)
                DeletingModId = 0;
        }
    }

    /// <summary>
    /// A null item yields true, so the command is enabled when no parameter is bound.
    /// </summary>
    private bool CanRunModOperation(WorkshopItem? item) =>
        item is null || !_modsInOperation.Contains(item.PublishedFileId);

    /// <summary>
    /// Replaces the displayed row with the manager's current item for that id; nothing changes when
    /// the manager returns null or the id isn't displayed.
    /// </summary>
    private async Task RefreshRowAsync(ulong publishedFileId)
    {
        var updated = await _modsManager.GetWorkshopItemAsync(publishedFileId);
        if (updated is null)
            return;

        var idx = IndexOfById(publishedFileId);
        if (idx >= 0)
        {
            // Compared by reference because the selection still points at the instance being
            // replaced, and SelectedMod is moved to the new one.
            var wasSelected = ReferenceEquals(DisplayedMods[idx], _selectedMod);
            DisplayedMods[idx] = updated;
            if (wasSelected)
                SelectedMod = updated;
        }
    }
    
    private void OnSteamWorkshopServiceDownloadProgress(object recipient, ModDownloadProgressMessage message)
    {
        // Progress messages may arrive off the UI thread, so item updates run on the dispatcher;
        // the lookup uses WorkshopItems, so hidden mods update too, and IsDownloading or
        // IsInstalled changes rebuild the rows.
        _dispatcher.RunAsync(() =>
        {
            try
            {
                var item = WorkshopItems.FirstOrDefault(w => w.PublishedFileId == message.PublishedFileId);

                if (item is null)
                    return;

                item.IsDownloading = message.IsDownloading;
                item.IsInstalled = message.IsInstalled;
                item.DownloadBytesDownloaded = message.BytesDownloaded;
                item.DownloadBytesTotal = message.BytesTotal;
            }
            catch
            {
                // ignore
            }
        }, DispatcherPriority.Normal);
    }
    
    /// <summary>
    /// Linear scan returning the first matching index, or -1 when absent.
    /// </summary>
    private int IndexOfById(ulong id)
    {
        for (var i = 0; i < DisplayedMods.Count; i++)
            if (DisplayedMods[i].PublishedFileId == id) return i;
        return -1;
    }
}
