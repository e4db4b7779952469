/*
 * Keeps toolbar totals for the shared mod list: counts of outdated and ready mods and the combined
 * file size of ready ones. Totals are recomputed from scratch at construction, on each collection
 * change and on each ModsUpdatedMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;

namespace DraneLix.ViewModels.ModManager;

public partial class ModsToolbarViewModel  : ObservableObject
{
    private readonly ModStore ImodStore;

    [ObservableProperty] private int _installedModsCount;
    [ObservableProperty] private int _outdatedModsCount;
    [ObservableProperty] private long _totalSizeBytes;

    public ModsToolbarViewModel(
        ModStore imodStore,
        ISteamWorkshopService workshopService,
        IMessenger messenger)
    {
        ImodStore = imodStore;
        
        imodStore.WorkshopItems.CollectionChanged += (_, _) => WorkshopItemsOnCollectionChanged();
        WorkshopItemsOnCollectionChanged();
        // The manager's message after an install, delete or refresh recounts too, since an
        // install changes the item's flags in place.
        messenger.Register<ModsUpdatedMessage>(this, (_, _) => WorkshopItemsOnCollectionChanged());
    }
    
    private void WorkshopItemsOnCollectionChanged()
    {
        // Each reset and increment raises its own change notification, so bound values pass
        // through zero while recounting.
        InstalledModsCount = 0;
        OutdatedModsCount = 0;
        TotalSizeBytes = 0;
        
        foreach (WorkshopItem item in ImodStore.WorkshopItems)
        {
            if (item.IsOutdated)
            {
                OutdatedModsCount++;
            }

            // A mod counts as installed and adds its size only when ready; a ready outdated mod
            // counts in both totals.
            if (item.IsItemReady)
            {
                InstalledModsCount++;
                TotalSizeBytes += item.FileSize;
            }
        }
    }
}
