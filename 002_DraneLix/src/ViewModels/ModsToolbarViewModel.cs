/*
 * Keeps toolbar totals for the shared mod collection: after each collection change it recounts
 * installed and outdated items and sums the file sizes of installed ones.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.Steamworks;

namespace DraneLix.ViewModels
{
    public sealed partial class ModsToolbarViewModel : ObservableObject
    {
        private readonly ModStore modStore;

        [ObservableProperty]
        private int installedModsCount;

        [ObservableProperty]
        private int outdatedModsCount;
        private ISteamWorkshopService steamWorkshop;

        [ObservableProperty]
        private long totalSizeBytes;

        public ModsToolbarViewModel(ModStore modStore, ISteamWorkshopService steamWorkshop)
        {
            this.modStore = modStore;
            this.steamWorkshop = steamWorkshop;
            // Only collection changes trigger a recount; the returned task is discarded.
            modStore.WorkshopItems.CollectionChanged += (_, _) => _ = WorkshopItemsOnCollectionChanged();
        }

        /// <summary>
        /// Resets and rebuilds every counter from the whole collection; two installed items of 3
        /// and 5 bytes give InstalledModsCount 2 and TotalSizeBytes 8.
        /// </summary>
        private async Task WorkshopItemsOnCollectionChanged()
        {
            InstalledModsCount = 0;
            OutdatedModsCount = 0;
            TotalSizeBytes = 0;

            foreach (var item in modStore.WorkshopItems)
            {
                if (item.IsOutdated) OutdatedModsCount++;

                if (item.IsInstalled)
                {
                    InstalledModsCount++;
                    TotalSizeBytes += item.FileSize;
                }
            }
        }
    }
}
