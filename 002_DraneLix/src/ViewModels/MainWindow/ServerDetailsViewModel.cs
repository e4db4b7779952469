/*
 * Backs the server details panel: it follows the store's SelectedServer, copies it into
 * ServerSource and works out the mod count and the total workshop size of the selected server.
 * Size lookups go through the published-file-details service and are cancelled and replaced on
 * each selection change, so only the latest selection sets TotalModsSize. Commands connect to the
 * server, or launch the game when none is selected, copy the game address and open a mod's
 * workshop page.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.Dayz;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;
using DraneLix.utils;

namespace DraneLix.ViewModels.MainWindow;

public partial class ServerDetailsViewModel : ObservableObject
{
    private readonly ServerConnectionService _connectionService;
    private readonly DayZLaunchService _dayZLaunch;
    private readonly ServerStore _serverStore;
    private readonly ISteamPublishedFileDetailsService _publishedFileDetails;
    /// <summary>
    /// Belongs to the most recent size lookup and is cancelled, disposed and replaced when the next
    /// lookup starts.
    /// </summary>
    private CancellationTokenSource? _modsSizeCts;

    [ObservableProperty] private DayZServer? serverSource;

    [ObservableProperty] private int modCount;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasModsSize))]
    private long? totalModsSize;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasModsSize))]
    private bool isLoadingModsSize;

    /// <summary>
    /// False while a lookup runs and when the total is null, which covers no mods, no workshop ids
    /// and a failed lookup.
    /// </summary>
    public bool HasModsSize => !IsLoadingModsSize && TotalModsSize.HasValue;

    public ServerDetailsViewModel(ServerStore serverStore, ServerConnectionService connectionService,
        DayZLaunchService dayZLaunch, ISteamPublishedFileDetailsService publishedFileDetails)
    {
        _serverStore = serverStore;
        _connectionService = connectionService;
        _dayZLaunch = dayZLaunch;
        _publishedFileDetails = publishedFileDetails;

        _serverStore.PropertyChanged += ServerStoreOnPropertyChanged;
    }

    private void ServerStoreOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other store property changes are ignored.
        if (e.PropertyName != nameof(ServerStore.SelectedServer)) return;

        ServerSource = _serverStore.SelectedServer;
        // Not awaited, so the handler returns before the size arrives, and the lookup updates the
        // properties later.
        LoadModsSizeAsync();
    }

    private async Task LoadModsSizeAsync()
    {
        // Cancelling first makes any earlier lookup still in flight discard its result.
        _modsSizeCts?.Cancel();
        _modsSizeCts?.Dispose();
        _modsSizeCts = null;

        _modsSizeCts = new CancellationTokenSource();
        var ct = _modsSizeCts.Token;

        var mods = ServerSource?.Mods;
        // Counts every mod, including those without a workshop id; for mods with ids 0, null and
        // 123, ModCount is 3 while modIds is [123].
        ModCount = mods?.Count ?? 0;

        if (mods == null || mods.Count == 0)
        {
            TotalModsSize = null;
            IsLoadingModsSize = false;
            return;
        }

        var modIds = mods
            .Where(m => m.WorkshopId is { } id && id != 0)
            .Select(m => m.WorkshopId!.Value)
            .ToList();

        if (modIds.Count == 0)
        {
            TotalModsSize = null;
            IsLoadingModsSize = false;
            return;
        }

        TotalModsSize = null;
        IsLoadingModsSize = true;

        try
        {
            var sizes = await _publishedFileDetails.GetPublishedFileSizesAsync(modIds, ct);
            // Checked again after the await, so a result that arrives after a newer selection
            // never overwrites the newer total.
            ct.ThrowIfCancellationRequested();
            // The total is the sum of the byte sizes the service returns for each requested id.
            TotalModsSize = sizes.Values.Sum();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other failure leaves the total null, so HasModsSize stays false.
            TotalModsSize = null;
        }
        finally
        {
            // A cancelled lookup leaves the flag alone because the newer lookup has already set it
            // and will clear it itself.
            if (!ct.IsCancellationRequested)
                IsLoadingModsSize = false;
        }
    }

    [RelayCommand]
    private async Task Connect()
    {
        if (ServerSource != null)
        {
            // With a selected server, connection goes through the connection service; otherwise
            // only the game is launched.
            await _connectionService.ConnectToServer(ServerSource);
        }
        else
        {
            // No server source - launch DayZ without connecting to a specific server
            await _dayZLaunch.LaunchDayZ();
        }
    }

    [RelayCommand]
    private void CopyAddress()
    {
        if (ServerSource == null) return;
        try
        {
            // A blank address is not copied, and clipboard exceptions are caught and written to
            // the console.
            var address = ServerSource.GameAddress;
            if (!string.IsNullOrWhiteSpace(address))
                System.Windows.Clipboard.SetText(address);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Clipboard error: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenModInSteam(ModInfo? mod)
    {
        // Mods with a null or zero workshop id have no page to open and are ignored.
        if (mod?.WorkshopId == null || mod.WorkshopId == 0)
            return;

        try
        {
            // Builds the Steam Community file-details address from the workshop id; any failure to
            // open it is swallowed.
            var url = $"https://steamcommunity.com/sharedfiles/filedetails/?id={mod.WorkshopId.Value}";
            ExternalLink.TryOpen(url);
        }
        catch
        {
            // Silently fail if browser cannot be opened
        }
    }
}
