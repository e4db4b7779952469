/*
 * Polls Steam Workshop subscriptions every three seconds and keeps the shared mod store's workshop
 * item list in step with them. Load cancels any earlier loop, makes a new token source and awaits
 * the loop, so its task runs until a later Load or Dispose cancels it. Each pass fetches
 * subscription details off the UI thread, then on the dispatcher diffs the list by published file
 * id, refreshes matched items, re-adds local items the diff dropped and prunes the selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;
using DraneLix.utils;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.ViewModels.ModManager
{
    public partial class ModManagerViewModel : ObservableObject,IDisposable
    {
        private readonly ModStore modStore;
        private readonly ISteamWorkshopService WorkshopService;
        public ModManagerViewModel(ISteamWorkshopService workshopService ,ModStore modStore)
        {
            WorkshopService = workshopService;
            this.modStore = modStore;
        }


        /// <summary>
        /// Cancelling the token makes the delay throw TaskCanceledException, which ends the loop
        /// quietly; CheckModsAsync catches its own errors, so a failed pass does not stop polling.
        /// </summary>
        private async Task StartBackgroundCheckAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await CheckModsAsync();
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        private async Task CheckModsAsync()
        {
            try
            {
                var subs = await WorkshopService.GetLocalSubscriptionsWithDetailsAsync(50);
                // ==========================================
                // 核心：精确增量更新 UI
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // 1. 保存当前的本地项，差异更新后用于找回被移除的本地项
                    var existingInstalled = modStore.WorkshopItems.Where(x => x.IsLocal).ToList();

                    // Items are matched by PublishedFileId as a string; for matches, updateAction
                    // copies install and download state onto the existing object.
                    CollectionDiffer.ApplyDiffWithMove(
                        existingList: modStore.WorkshopItems,
                        newList: subs,
                        getKey: item => item.PublishedFileId.ToString(),
                        updateAction: (existing, fresh) =>
                        {
                            existing.FileSize = fresh.FileSize;
                            existing.InstallDirectory = fresh.InstallDirectory;
                            existing.IsInstalled = fresh.IsInstalled;
                            existing.IsOutdated = fresh.IsOutdated;
                            existing.IsDownloading =fresh.IsDownloading;
                            existing.DownloadBytesDownloaded = fresh.DownloadBytesDownloaded;
                            existing.DownloadBytesTotal = fresh.DownloadBytesTotal;
                        }
                    );
                    // 2. 重新添加被差异更新移除的本地项，避免重复添加
                    foreach (var item in existingInstalled)
                    {
                        // Guards against duplicates when the diff kept a local item; re-added
                        // items go to the end of the list.
                        if (!modStore.WorkshopItems.Contains(item))
                        {
                            modStore.WorkshopItems.Add(item);
                        }
                    }

                    // 3. 裁剪选中状态，移除已不存在的安装项
                    modStore.PruneSelectionToExistingItems();

                });


            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        public async Task Load()
        {
            // Only one poll loop should run, so the previous one is cancelled first; it exits at
            // its next delay.
            _backgroundCheckCts?.Cancel();
            _backgroundCheckCts?.Dispose();
            _backgroundCheckCts = new CancellationTokenSource();

            // Awaiting keeps the command's task running for as long as polling lasts.
            await StartBackgroundCheckAsync(_backgroundCheckCts.Token);
        }
        private CancellationTokenSource _backgroundCheckCts;

        // ============================
        // Dispose 实现
        // ============================
        public void Dispose()
        {
            _backgroundCheckCts?.Cancel();
            _backgroundCheckCts?.Dispose();
            // Nulling the field lets a repeated Dispose, or a later Load, skip the already
            // disposed source.
            _backgroundCheckCts = null;

        }

    
    }
}
