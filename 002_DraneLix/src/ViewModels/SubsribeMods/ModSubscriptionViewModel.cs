/*
 * Loads a set of Steam Workshop items by id into observable SubItem rows and fetches their
 * download sizes. It then subscribes to the missing ones and downloads the subscribed ones in the
 * background, and enables Play only once that finishes. LoadModsByIdsAsync fills Mods and attaches
 * a handler to each row, so later row changes recompute AllSubscribed, TotalSize and the download
 * counters. SubscribeAllAsync subscribes in two passes, then starts one
 * DownloadModInBackgroundAsync task per row and leaves MonitorBackgroundDownloadsAsync to wait for
 * them all. Meanwhile a one-second timer and the workshop's DownloadProgress events refresh
 * progress through RunOnUIThread. Each row keeps its own busy flag under a lock and a cancellation
 * source, which Cancel uses to stop downloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.Steamworks;
using DraneLix.utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.ViewModels.SubsribeMods
{
    public partial class ModSubscriptionViewModel : ObservableObject
    {
        // ============================================
        // Constants
        // ============================================

        private const double ProgressBaseWidth = 680.0;

        /// <summary>
        /// Captured from SynchronizationContext.Current in the constructor, so the view model must
        /// be built on the UI thread for RunOnUIThread to post there; when it is null the WPF
        /// dispatcher is used instead.
        /// </summary>
        private readonly SynchronizationContext? _syncContext;
        private readonly ISteamWorkshopService _workshop;
        private readonly ISteamPublishedFileDetailsService _publishedFileDetails;
        private readonly ServerConnectionService _serverConnection;
        /// <summary>
        /// Exists only while background downloads run: StartProgressTimer creates it, and
        /// StopProgressTimer disposes it when called from the monitor, Cancel, Play or Dispose.
        /// </summary>
        private Timer? _progressUpdateTimer;

        // ============================================
        // Bindable properties
        // ============================================

        [ObservableProperty]
        private bool allDownloaded;

        /// <summary>
        /// Recomputed by UpdateAllSubscribed whenever the collection or a row's IsSubscribed
        /// changes.
        /// </summary>
        [ObservableProperty]
        private bool allSubscribed;

        /// <summary>
        /// Count of subscribed rows that are at 100 and not installing, set by
        /// UpdateDownloadProgress.
        /// </summary>
        [ObservableProperty]
        private int downloadedMods;

        /// <summary>
        /// Count of subscribed rows with HasFailed set; SubscribeAllAsync zeroes it when phase two
        /// begins, and the next progress update recomputes it.
        /// </summary>
        [ObservableProperty]
        private int failedMods;

        /// <summary>
        /// Whitespace-only addresses count as missing, the same rule CopyServerAddress applies
        /// before copying.
        /// </summary>
        public bool HasServerAddress => !string.IsNullOrWhiteSpace(ServerAddress);

        [ObservableProperty]
        private bool isDownloading;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string? loadingMessage;

        [ObservableProperty]
        private string? serverName;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasServerAddress))]
        private string? serverAddress;

        public ObservableCollection<SubItem> Mods { get; } = new();
        /// <summary>
        /// Number of ids requested, which can be larger than Mods.Count when the workshop returns
        /// fewer items than asked for.
        /// </summary>
        [ObservableProperty]
        private int requiredModsCount;
        /// <summary>
        /// Null means at least one row's size is still unknown and 0 means an empty list; for
        /// example, sizes 10 and 20 give 30, while 10 and null give null.
        /// </summary>
        [ObservableProperty]
        private long? totalSize;
        /// <summary>
        /// Width of the overall progress bar, from 0 up to ProgressBaseWidth, derived in
        /// UpdateDownloadProgress from the summed row progress.
        /// </summary>
        [ObservableProperty]
        private double progressWidth;
        [ObservableProperty]
        private SubItem? selectedMod;
        /// <summary>
        /// Recomputed from subscribed rows on every progress update; SubscribeAllAsync sets it to
        /// the number of rows it starts downloading until the next timer tick replaces it.
        /// </summary>
        [ObservableProperty]
        private int totalMods;

        // ============================================
        // Events
        // ============================================

        public event EventHandler? CloseRequested;
        /// <summary>
        /// Play raises this before CloseRequested, so a listener sees the play request before the
        /// dialog closes.
        /// </summary>
        public event EventHandler? PlayClicked;

        public ModSubscriptionViewModel(
            ISteamWorkshopService workshop,
            ISteamPublishedFileDetailsService publishedFileDetails,
            ServerConnectionService serverConnection)
        {
            // Null dependencies fail at construction rather than on first use.
            _workshop = workshop ?? throw new ArgumentNullException(nameof(workshop));
            _publishedFileDetails = publishedFileDetails ?? throw new ArgumentNullException(nameof(publishedFileDetails));
            _serverConnection = serverConnection ?? throw new ArgumentNullException(nameof(serverConnection));
            _syncContext = SynchronizationContext.Current;

            // Подписка на изменения коллекции
            Mods.CollectionChanged += (_, __) =>
            {
                // Any add, remove or clear of Mods refreshes both aggregates, including the Clear
                // at the start of each load.
                UpdateAllSubscribed();
                UpdateTotalSize();
            };

            // Подписываемся на события прогресса загрузки Workshop
            workshop.DownloadProgress += OnWorkshopDownloadProgress;
        }

        /// <summary>
        /// Обработчик событий прогресса загрузки Workshop
        /// </summary>
        private void OnWorkshopDownloadProgress(object? sender, DownloadProgressEventArgs e)
        {
            // Workshop progress events may arrive off the UI thread, so the row update is posted
            // there; events for ids not present in Mods are ignored.
            RunOnUIThread(() =>
            {
                var mod = Mods.FirstOrDefault(m => m.Id == e.PublishedFileId);
                if (mod != null)
                {
                    // These setters raise the row's PropertyChanged, and the handler attached in
                    // LoadModsByIdsAsync turns that into an UpdateDownloadProgress call.
                    mod.Progress = e.Progress;
                    mod.IsInstalling = e.IsDownloading;

                    // Если загрузка завершена
                    if (e.Progress == 100 && !e.IsDownloading && e.IsInstalled)
                    {
                        mod.IsInstalling = false;
                        mod.Progress = 100;
                    }
                }
            });
        }

        // ============================================
        // Bulk loading
        // ============================================

        public async Task LoadModsByIdsAsync(IEnumerable<ulong> workshopIds, CancellationToken ct = default)
        {
            // Works in stages: fetch items, build rows with change handlers, fetch sizes, then
            // report ids that came back missing. Cancellation and other errors end as a
            // LoadingMessage rather than an exception, and IsLoading is cleared on every path.
            try
            {
                IsLoading = true;
                // Materialized once, so the count and the request use the same sequence even if
                // the caller passed a lazy one.
                var idsList = workshopIds.ToList();
                RequiredModsCount = idsList.Count;

                var selectedServer = _serverConnection.CurrentServer;
                ServerName = selectedServer?.Name;
                ServerAddress = selectedServer?.Address;

                LoadingMessage = GetLocalizedString("ModSubscription_Loading_FetchingMods", idsList.Count);
                Mods.Clear();
                // The view model is a singleton: the previous dialog's download state is reset too.
                UpdateDownloadProgress();
                // An empty request gives a known total of zero; otherwise null marks the total as
                // unknown until sizes arrive.
                TotalSize = idsList.Count == 0 ? 0L : null;
                ProgressWidth = 0d;

                var items = await _workshop.GetWorkshopItemsByIdsAsync(idsList, ct);

                LoadingMessage = GetLocalizedString("ModSubscription_Loading_LoadedMods", items.Count, idsList.Count);

                foreach (var item in items)
                {
                    ct.ThrowIfCancellationRequested();

                    // Installed items start at 100 so UpdateDownloadProgress counts them as
                    // downloaded without a new download. IsSubscribed is copied here because the
                    // SubItem constructor leaves it false.
                    var subItem = new SubItem(item)
                    {
                        IsSubscribed = item.IsSubscribed,
                        Progress = item.IsInstalled ? 100 : 0
                    };

                    // Routes each row's own property changes to the matching aggregate:
                    // subscription state, total size, or download progress.
                    subItem.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(SubItem.IsSubscribed))
                        {
                            UpdateAllSubscribed();
                        }

                        if (e.PropertyName == nameof(SubItem.DownloadSizeBytes))
                        {
                            UpdateTotalSize();
                        }

                        if (e.PropertyName == nameof(SubItem.IsInstalling) || e.PropertyName == nameof(SubItem.Progress))
                        {
                            UpdateDownloadProgress();
                        }
                    };

                    // Adding raises CollectionChanged, so TotalSize stays null while any row still
                    // lacks a size.
                    Mods.Add(subItem);
                }

                if (Mods.Count > 0)
                {
                    LoadingMessage = GetLocalizedString("ModSubscription_Loading");

                    // One batch request for all row sizes, returned as a map keyed by id.
                    var sizes = await _publishedFileDetails.GetPublishedFileSizesAsync(
                        Mods.Select(m => m.Id),
                        ct);

                    foreach (var mod in Mods)
                    {
                        // Missing ids and non-positive sizes both become null, which keeps
                        // TotalSize null; for example, {A: 5000, B: 0} gives A = 5000, B = null,
                        // total null.
                        if (sizes.TryGetValue(mod.Id, out var size) && size > 0)
                        {
                            mod.DownloadSizeBytes = size;
                            continue;
                        }

                        mod.DownloadSizeBytes = null;
                    }

                    // The row setters already trigger UpdateTotalSize, but only when a value
                    // changes; this call covers the case where nothing did.
                    UpdateTotalSize();
                }

                // For example, 5 ids and 3 returned items report 2 not found, and that message is
                // held for two seconds by a delay that honours the token.
                var notFound = idsList.Count - items.Count;
                if (notFound > 0)
                {
                    LoadingMessage = GetLocalizedString("ModSubscription_Loading_NotFound", notFound);
                    await Task.Delay(2000, ct);
                }

                // Recomputes the counters so rows that were already installed count as downloaded,
                // and Play is re-evaluated.
                UpdateDownloadProgress();
                // Cleared after UpdateDownloadProgress because that call can set a status message
                // when every subscribed row is already at 100; a finished load leaves no message.
                LoadingMessage = null;
                UpdateAllSubscribed();
            }
            catch (OperationCanceledException)
            {
                // Reached from ThrowIfCancellationRequested, either awaited request, or the
                // not-found delay; rows added before cancellation stay in Mods.
                LoadingMessage = GetLocalizedString("ModSubscription_Loading_Canceled");
            }
            catch (Exception ex)
            {
                // Other failures surface only as the formatted message; nothing is rethrown to the
                // caller.
                LoadingMessage = GetLocalizedString("ModSubscription_Loading_Error", ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void UpdateAllSubscribed()
        {
            // Checking Count first makes an empty list false, since All over an empty sequence is
            // true.
            AllSubscribed = Mods.Count > 0 && Mods.All(m => m.IsSubscribed);
        }

        private void UpdateTotalSize()
        {
            // Three outcomes: 0 for an empty list, the exact sum when every row has a size,
            // otherwise null.
            if (Mods.Count == 0)
            {
                TotalSize = 0L;
                return;
            }

            if (Mods.All(m => m.DownloadSizeBytes.HasValue))
            {
                TotalSize = Mods.Sum(m => m.DownloadSizeBytes!.Value);
                return;
            }

            TotalSize = null;
        }

        private void UpdateDownloadProgress()
        {
            // Only subscribed rows count toward progress; unsubscribed rows are ignored entirely.
            var subscribedMods = Mods.Where(m => m.IsSubscribed).ToList();
            TotalMods = subscribedMods.Count;

            // With nothing subscribed everything resets, and Play is re-evaluated; CanPlay then
            // returns false because TotalMods is zero.
            if (TotalMods == 0)
            {
                IsDownloading = false;
                AllDownloaded = false;
                DownloadedMods = 0;
                FailedMods = 0;
                ProgressWidth = 0;
                NotifyPlayCommandCanExecuteChanged();
                return;
            }

            // A row counts as downloaded when it reaches 100 and is no longer installing; failures
            // are counted separately through HasFailed.
            var downloaded = subscribedMods.Count(m => !m.IsInstalling && m.Progress == 100);
            var failed = subscribedMods.Count(m => m.HasFailed);
            var installing = subscribedMods.Count(m => m.IsInstalling);

            DownloadedMods = downloaded;
            FailedMods = failed;

            var wasDownloading = IsDownloading;
            IsDownloading = installing > 0;
            // For example, with 4 subscribed rows, 2 downloaded, 1 failed and 1 at 40, the sum is
            // 3 < 4; once the last reaches 100 and stops installing, 4 ≥ 4 sets AllDownloaded even
            // with one failure.
            AllDownloaded = (downloaded + failed) >= TotalMods && TotalMods > 0;

            // Обновляем сообщение по состоянию загрузки
            if (IsDownloading)
            {
                // While any row is installing, the message shows downloaded over total. When
                // neither branch applies, the previous message is left as it was.
                LoadingMessage = GetLocalizedString("ModSubscription_Download_Progress", downloaded, TotalMods);
            }
            else if (AllDownloaded)
            {
                if (failed > 0)
                {
                    LoadingMessage = GetLocalizedString("ModSubscription_Download_Complete", downloaded, failed);
                }
                else
                {
                    LoadingMessage = GetLocalizedString("ModSubscription_Download_AllLoaded", downloaded, TotalMods);
                }
            }

            // Each row is clamped to 0..100 before summing. For example, three rows at 100, 50 and
            // 0 give 150 of 300, a ratio of 0.5, and half of ProgressBaseWidth.
            var totalProgress = subscribedMods.Sum(m => Math.Clamp(m.Progress, 0, 100));
            var progressRatio = (double)totalProgress / (TotalMods * 100.0);
            ProgressWidth = Math.Clamp(ProgressBaseWidth * progressRatio, 0, ProgressBaseWidth);

            // Обновляем команду Play только при изменении состояния
            if (wasDownloading != IsDownloading || AllDownloaded)
            {
                // Re-notifies when the downloading state flips or everything is done, so ticks
                // where downloads simply continue do not refresh the command.
                NotifyPlayCommandCanExecuteChanged();
            }
        }

        private void NotifyPlayCommandCanExecuteChanged()
        {
            // Posted through RunOnUIThread so timer and background callers can use it; the command
            // re-queries CanPlay when the posted action runs.
            RunOnUIThread(() => PlayCommand.NotifyCanExecuteChanged());
        }

        /// <summary>
        /// Выполнить действие в UI потоке через SynchronizationContext или Dispatcher
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            if (_syncContext != null)
            {
                // Post queues the action and returns at once, so the update happens later on the
                // captured context.
                _syncContext.Post(_ => action(), null);
            }
            else
            {
                // Without a captured context the WPF dispatcher is used; if there is no current
                // Application the action does not run.
                Application.Current?.Dispatcher.InvokeAsync(action);
            }
        }

        private string GetLocalizedString(string key, params object[] args)
        {
            try
            {
                // A missing resource returns the key, and a formatting exception also falls back
                // to the key. With no args the template is returned as is, so its braces are never
                // parsed.
                var template = Application.Current?.TryFindResource(key) as string;
                return template != null ? (args.Length > 0 ? string.Format(template, args) : template) : key;
            }
            catch
            {
                return key;
            }
        }

        // ============================================
        // Commands
        // ============================================

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task Link(SubItem sub)
        {
            // A null parameter does nothing; otherwise the Steam Workshop details page for the
            // row's id is opened through ExternalLink.TryOpen.
            if (sub == null) return;
            ExternalLink.TryOpen($"https://steamcommunity.com/sharedfiles/filedetails/?id={sub.Id}");
        }

        [RelayCommand]
        private void CopyServerAddress()
        {
            // Same whitespace rule as HasServerAddress, so nothing is copied when the address is
            // blank.
            if (string.IsNullOrWhiteSpace(ServerAddress))
            {
                return;
            }

            Clipboard.SetText(ServerAddress);
        }

        [RelayCommand]
        private async Task SubscribeAllAsync()
        {
            // Проверяем, что есть моды для подписки или загрузки: уже подписанные, но не
            // установленные моды загружаются в фазе 2, как и остальные
            var unsubscribedMods = Mods.Where(m => !m.IsSubscribed).ToList();

            // An empty list returns before any state changes. With rows present but all already
            // subscribed, phase one runs zero iterations and goes straight to the summary and
            // phase two.
            if (Mods.Count == 0)
            {
                return;
            }

            // Фаза 1: Подписка
            IsLoading = true;
            // IsLoading stays true through phase one, which keeps Play disabled via CanPlay until
            // phase two or an error clears it.
            LoadingMessage = GetLocalizedString("ModSubscription_Subscribing", unsubscribedMods.Count);

            try
            {
                // These counters track net outcomes: the retry pass moves rows from failed to
                // subscribed. For example, 5 rows with 2 first-pass failures and 1 retry success
                // end as 4 subscribed and 1 failed.
                int subscribed = 0;
                int failed = 0;
                var failedMods = new List<SubItem>();

                // Первый проход - подписка
                foreach (var sub in unsubscribedMods)
                {
                    try
                    {
                        LoadingMessage = GetLocalizedString("ModSubscription_Subscribing_Progress", subscribed + failed + 1, unsubscribedMods.Count, sub.Name);

                        // A subscription counts only if the call succeeds and a refreshed item can
                        // be read back; the new Item raises change notifications for Name,
                        // Description and StatusText.
                        bool success = await _workshop.SubscribeWorkshopItemAsync(sub.Item.PublishedFileId);

                        if (success)
                        {
                            var updated = await _workshop.GetWorkshopItemAsync(sub.Item.PublishedFileId);
                            if (updated != null)
                            {
                                sub.Item = updated;
                                // Setting IsSubscribed fires the row handler, which recomputes
                                // AllSubscribed.
                                sub.IsSubscribed = true;
                                subscribed++;
                            }
                            else
                            {
                                failedMods.Add(sub);
                                failed++;
                            }
                        }
                        else
                        {
                            failedMods.Add(sub);
                            failed++;
                        }

                        // Пауза между подписками для предотвращения блокировки Steam
                        await Task.Delay(500);
                    }
                    catch (Exception)
                    {
                        // An exception skips the 500 ms pause, so the next request follows
                        // immediately.
                        failedMods.Add(sub);
                        failed++;
                    }
                }

                // Если есть неудачные подписки, пробуем ещё раз
                if (failedMods.Count > 0)
                {
                    // Every first-pass failure is tried once more after a two-second pause; rows
                    // that fail again are collected in stillFailed and not retried further.
                    LoadingMessage = GetLocalizedString("ModSubscription_Subscribing_Retry", failedMods.Count);
                    await Task.Delay(2000); // Пауза перед повторной попыткой

                    var stillFailed = new List<SubItem>();
                    foreach (var sub in failedMods)
                    {
                        try
                        {
                            var success = await _workshop.SubscribeWorkshopItemAsync(sub.Item.PublishedFileId);
                            if (success)
                            {
                                var updated = await _workshop.GetWorkshopItemAsync(sub.Item.PublishedFileId);
                                if (updated != null)
                                {
                                    sub.Item = updated;
                                    sub.IsSubscribed = true;
                                    subscribed++;
                                    // Keeps the failed counter net, so the summary counts each row
                                    // only once.
                                    failed--;
                                }
                                else
                                {
                                    stillFailed.Add(sub);
                                }
                            }
                            else
                            {
                                stillFailed.Add(sub);
                            }

                            await Task.Delay(500);
                        }
                        catch (Exception)
                        {
                            stillFailed.Add(sub);
                        }
                    }

                    if (stillFailed.Count > 0)
                    {
                        // The still-failed count is shown for three seconds before the summary
                        // message replaces it.
                        LoadingMessage = GetLocalizedString("ModSubscription_Subscribing_Failed", stillFailed.Count);
                        await Task.Delay(3000);
                    }
                }

                // The summary is shown for one second before phase two starts.
                LoadingMessage = GetLocalizedString("ModSubscription_Subscribing_Complete", subscribed, failed);
                await Task.Delay(1000);

                // Фаза 2: Фоновая загрузка неустановленных модов
                var modsToDownload = Mods.Where(m => m.IsSubscribed && !m.IsBusy).ToList();

                // Each download task starts as ToList materializes the Select below, pairing every
                // row with its task so the monitor can map results back by index. The monitor is
                // not awaited, so this command finishes while downloads continue.
                if (modsToDownload.Count > 0)
                {
                    // Switching from IsLoading to IsDownloading keeps Play disabled, because
                    // CanPlay requires both flags to be false.
                    IsLoading = false;
                    IsDownloading = true;
                    TotalMods = modsToDownload.Count;
                    DownloadedMods = 0;
                    FailedMods = 0;
                    LoadingMessage = GetLocalizedString("ModSubscription_Download_Starting", modsToDownload.Count);

                    // Запускаем таймер обновления прогресса
                    StartProgressTimer();

                    // Запускаем фоновую загрузку (не ждем завершения)
                    var downloadPairs = modsToDownload
                        .Select(s => (Mod: s, Task: DownloadModInBackgroundAsync(s)))
                        .ToList();

                    // Отслеживаем завершение всех загрузок
                    _ = MonitorBackgroundDownloadsAsync(downloadPairs);
                }
                else
                {
                    // Nothing to download: the loading state ends here, and the finally block
                    // re-evaluates Play.
                    LoadingMessage = null;
                    IsLoading = false;
                }
            }
            catch (Exception ex)
            {
                // The critical-error message stays for three seconds before the loading state is
                // cleared.
                LoadingMessage = GetLocalizedString("ModSubscription_Subscribing_CriticalError", ex.Message);
                await Task.Delay(3000);
                LoadingMessage = null;
                IsLoading = false;
            }
            finally
            {
                // Runs on every path, so Play reflects whichever state the command ended in.
                NotifyPlayCommandCanExecuteChanged();
            }
        }

        /// <summary>
        /// Запускает периодическое обновление прогресса
        /// </summary>
        private void StartProgressTimer()
        {
            // Any earlier timer is disposed first, so repeated runs keep only one. A due time of
            // zero makes the first tick immediate, followed by one tick per second.
            StopProgressTimer();

            _progressUpdateTimer = new Timer(_ =>
            {
                RunOnUIThread(() => UpdateDownloadProgress());
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Останавливает таймер обновления прогресса
        /// </summary>
        private void StopProgressTimer()
        {
            // Disposing stops further callbacks, though a tick already queued may still run once.
            _progressUpdateTimer?.Dispose();
            _progressUpdateTimer = null;
        }

        /// <summary>
        /// Фоновая загрузка одного мода с возвратом статуса результата
        /// </summary>
        /// <returns>True если загрузка успешна, False при ошибке</returns>
        private async Task<bool> DownloadModInBackgroundAsync(SubItem sub)
        {
            // The busy check and set happen under the row's lock, so two callers cannot both start
            // a download for the same row; the second gets false at once.
            lock (sub.Lock)
            {
                if (sub.IsBusy)
                    return false;

                sub.IsBusy = true;
            }

            // CreateCts cancels and drops any earlier source before creating a new one. The token
            // read below belongs to this new source, which Cancel reaches through
            // CancelInstalling.
            sub.CreateCts();

            try
            {
                var token = sub.Token;

                // Устанавливаем состояние загрузки
                sub.IsInstalling = true;
                // Resetting Progress and HasFailed starts a fresh attempt; these setters fire the
                // row handler, which recalculates the aggregate progress.
                sub.Progress = 0;
                sub.HasFailed = false;

                // Вызываем загрузку - SteamWorkshopService сам отправляет события прогресса
                var success = await _workshop.DownloadWorkshopItemAsync(sub.Item.PublishedFileId, token);

                // A false result from the workshop marks the row failed, so StatusText shows the
                // error text.
                if (!success)
                {
                    sub.HasFailed = true;
                    return false;
                }

                // Обновляем информацию о моде
                var updated = await _workshop.GetWorkshopItemAsync(sub.Item.PublishedFileId);
                // If the refreshed item cannot be read, the download still counts as a success and
                // the row keeps its old Item.
                if (updated != null)
                {
                    sub.Item = updated;
                    sub.Progress = 100;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not shown as an error: HasFailed stays false, but the false
                // result still places the row among the monitor's failed ids.
                sub.HasFailed = false;
                return false;
            }
            catch (Exception)
            {
                sub.HasFailed = true;
                return false;
            }
            finally
            {
                // Always clears IsInstalling and disposes the source before releasing IsBusy, so a
                // new download for the row can begin only after the old source is gone.
                sub.IsInstalling = false;
                sub.DisposeCts();
                sub.IsBusy = false;
            }
        }

        /// <summary>
        /// Мониторит завершение всех фоновых загрузок и обновляет UI
        /// </summary>
        private async Task MonitorBackgroundDownloadsAsync(List<(SubItem Mod, Task<bool> Task)> downloadPairs)
        {
            try
            {
                // WhenAll returns results in task order, so results[i] belongs to
                // downloadPairs[i]; the download method catches its own exceptions and normally
                // completes with a bool.
                var results = await Task.WhenAll(downloadPairs.Select(p => p.Task));

                var succeeded = new List<ulong>();
                var failedIds = new List<ulong>();
                for (var i = 0; i < results.Length; i++)
                {
                    if (results[i])
                    {
                        succeeded.Add(downloadPairs[i].Mod.Id);
                    }
                    else
                    {
                        failedIds.Add(downloadPairs[i].Mod.Id);
                    }
                }

                // The timer stops before the final recomputation, so later ticks do not keep
                // rewriting the counters.
                StopProgressTimer();
                UpdateDownloadProgress();

                // The summary replaces any message UpdateDownloadProgress just set and counts by
                // task results rather than by row state.
                if (failedIds.Count > 0)
                {
                    LoadingMessage = GetLocalizedString("ModSubscription_Download_Complete", succeeded.Count, failedIds.Count);
                }
                else
                {
                    LoadingMessage = GetLocalizedString("ModSubscription_Download_AllComplete", succeeded.Count, downloadPairs.Count);
                }

                IsDownloading = false;
                // Set after the recompute so Play can be enabled whatever the counts are, provided
                // nothing is loading and TotalMods is above zero.
                AllDownloaded = true;
                NotifyPlayCommandCanExecuteChanged();

                await Task.Delay(3000);
                // The final message is cleared after three seconds.
                LoadingMessage = null;
            }
            catch (Exception ex)
            {
                _ = ex;
                // On failure AllDownloaded is false, so Play stays disabled.
                StopProgressTimer();
                LoadingMessage = GetLocalizedString("ModSubscription_Download_Error");
                IsDownloading = false;
                AllDownloaded = false;
                NotifyPlayCommandCanExecuteChanged();
                await Task.Delay(3000);
                LoadingMessage = null;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Stops the timer, cancels every row's source, resets loading state, then asks the
            // view to close. Rows without a source still get IsInstalling reset.
            StopProgressTimer();

            // Отменяем все загрузки
            foreach (var mod in Mods)
            {
                // Tasks awaiting the token end through their cancellation path, and the monitor
                // then reports them as failed ids.
                mod.CancelInstalling();
            }

            IsLoading = false;
            IsDownloading = false;
            LoadingMessage = null;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand(CanExecute = nameof(CanPlay))]
        private void Play()
        {
            // The timer is stopped before the events fire, so no progress tick runs after the
            // dialog is asked to close.
            StopProgressTimer();
            PlayClicked?.Invoke(this, EventArgs.Empty);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Play also requires that nothing is loading and that at least one subscribed row exists.
        /// </summary>
        private bool CanPlay()
        {
            // Play разрешена, когда все моды загружены и нет активных загрузок
            return AllDownloaded && !IsDownloading && !IsLoading && TotalMods > 0;
        }

        /// <summary>
        /// Removing the handler stops the workshop service from calling back into this instance;
        /// each row's cancellation source is disposed, but the rows stay in Mods.
        /// </summary>
        public void Dispose()
        {
            StopProgressTimer();

            // Отписываемся от событий
            _workshop.DownloadProgress -= OnWorkshopDownloadProgress;

            // Очищаем ресурсы моды
            foreach (var mod in Mods)
            {
                mod.Dispose();
            }
        }

        // ============================================
        // SubItem - Модель отдельного мода
        // ============================================

        public class SubItem : ObservableObject, IDisposable
        {
            /// <summary>
            /// Guards the IsBusy check-and-set in DownloadModInBackgroundAsync.
            /// </summary>
            internal object Lock { get; } = new();
            /// <summary>
            /// Exists only during a download: CreateCts sets it, and CancelInstalling or DisposeCts
            /// dispose it and set it to null.
            /// </summary>
            private CancellationTokenSource? _cts;
            private bool _hasFailed;
            private bool _isBusy;
            private bool _isInstalling;
            private bool _isSubscribed;
            private long? _downloadSizeBytes;
            private WorkshopItem _item;
            private int _progress;

            /// <summary>
            /// Starts unsubscribed with Progress 0; LoadModsByIdsAsync sets both from the item
            /// right after construction.
            /// </summary>
            public SubItem(WorkshopItem item)
            {
                _item = item;
                _isSubscribed = false;
            }

            /// <summary>
            /// Derived Name, Description and StatusText are re-notified only when SetProperty
            /// reports a change.
            /// </summary>
            public WorkshopItem Item
            {
                get => _item;
                set
                {
                    if (SetProperty(ref _item, value))
                    {
                        OnPropertyChanged(nameof(Name));
                        OnPropertyChanged(nameof(Description));
                        OnPropertyChanged(nameof(StatusText));
                    }
                }
            }

            public ulong Id => _item.PublishedFileId;

            public string Name => _item.Title;

            public string Description => _item.Description;

            /// <summary>
            /// Null means the size is unknown; LoadModsByIdsAsync stores only positive sizes here.
            /// </summary>
            public long? DownloadSizeBytes
            {
                get => _downloadSizeBytes;
                set => SetProperty(ref _downloadSizeBytes, value);
            }

            public bool IsSubscribed
            {
                get => _isSubscribed;
                set
                {
                    // Button text and status both depend on subscription, so both are re-notified.
                    if (SetProperty(ref _isSubscribed, value))
                    {
                        OnPropertyChanged(nameof(SubscribeButtonText));
                        OnPropertyChanged(nameof(StatusText));
                    }
                }
            }

            public bool IsInstalling
            {
                get => _isInstalling;
                set
                {
                    if (SetProperty(ref _isInstalling, value))
                    {
                        OnPropertyChanged(nameof(StatusText));
                    }
                }
            }

            public int Progress
            {
                get => _progress;
                set
                {
                    if (SetProperty(ref _progress, value))
                    {
                        OnPropertyChanged(nameof(StatusText));
                    }
                }
            }

            /// <summary>
            /// Set and cleared by DownloadModInBackgroundAsync; phase two of SubscribeAllAsync
            /// skips rows where it is true.
            /// </summary>
            public bool IsBusy
            {
                get => _isBusy;
                set => SetProperty(ref _isBusy, value);
            }

            public bool HasFailed
            {
                get => _hasFailed;
                set
                {
                    if (SetProperty(ref _hasFailed, value))
                    {
                        OnPropertyChanged(nameof(StatusText));
                    }
                }
            }

            public string SubscribeButtonText =>
                GetLocalizedString(IsSubscribed ? "ModSubscription_Button_Installed" : "ModSubscription_Button_Install");

            /// <summary>
            /// Checked in priority order: error, downloading with percentage, ready at 100,
            /// waiting, not subscribed. For example, a subscribed row that is not installing and at
            /// 60 shows the waiting text.
            /// </summary>
            public string StatusText
            {
                get
                {
                    if (HasFailed)
                    {
                        return GetLocalizedString("ModSubscription_Status_Error");
                    }
                    if (IsInstalling)
                    {
                        return GetLocalizedString("ModSubscription_Status_Downloading", Progress);
                    }
                    if (IsSubscribed && Progress == 100)
                    {
                        return GetLocalizedString("ModSubscription_Status_Ready");
                    }
                    if (IsSubscribed)
                    {
                        return GetLocalizedString("ModSubscription_Status_Waiting");
                    }
                    return GetLocalizedString("ModSubscription_Status_NotSubscribed");
                }
            }

            /// <summary>
            /// Falls back to CancellationToken.None when there is no source, and that token is
            /// never cancelled.
            /// </summary>
            internal CancellationToken Token => _cts?.Token ?? CancellationToken.None;

            public void Dispose()
            {
                DisposeCts();
            }

            /// <summary>
            /// Same fallbacks as the outer helper: a missing template returns the key, and a
            /// template with no args is returned unformatted.
            /// </summary>
            private string GetLocalizedString(string key, params object[] args)
            {
                try
                {
                    var template = Application.Current?.TryFindResource(key) as string;
                    return template != null && args.Length > 0
                        ? string.Format(template, args)
                        : template ?? key;
                }
                catch
                {
                    return key;
                }
            }

            internal void CreateCts()
            {
                // Cancels and clears any earlier source first, so at most one source per row is
                // alive at a time.
                CancelInstalling();
                _cts = new();
            }

            /// <summary>
            /// Exceptions from Cancel are swallowed. The source is then always disposed and cleared
            /// and IsInstalling reset, even when no source existed.
            /// </summary>
            internal void CancelInstalling()
            {
                try
                {
                    _cts?.Cancel();
                }
                catch
                {
                    // Игнорируем ошибки отмены
                }
                finally
                {
                    _cts?.Dispose();
                    _cts = null;
                    IsInstalling = false;
                }
            }

            /// <summary>
            /// Unlike CancelInstalling, this neither cancels nor touches IsInstalling; it releases
            /// the source after a download ends normally.
            /// </summary>
            internal void DisposeCts()
            {
                try
                {
                    _cts?.Dispose();
                }
                catch
                {
                    // Игнорируем ошибки
                }
                finally
                {
                    _cts = null;
                }
            }
        }
    }
}
