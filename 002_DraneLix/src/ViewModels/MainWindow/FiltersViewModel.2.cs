/*
 * Shares a FilterStore's filter with the main window, publishes each change to it as a
 * FilterChangedMessage and tests single server rows against it. Search-text edits are debounced by
 * 300 ms, while other filter property changes go out at once through the application dispatcher,
 * which also recomputes HasActiveFilters. A ServerLoadingStateMessage sets IsRefreshing, which
 * gates the command that sends a RefreshServersMessage. Server counts are supplied from outside
 * through UpdateServerStats.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.ViewModels.MainWindow;

public partial class FiltersViewModel : ObservableObject
{
    private const int SearchDebounceMilliseconds = 300;

    private readonly FilterStore _filterStore;
    private readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;

    [ObservableProperty]
    private int _favoriteServersCount;

    [ObservableProperty]
    private Filter _filter;

    [ObservableProperty]
    private int _filteredServersCount;

    [ObservableProperty]
    private bool _hasActiveFilters;

    [ObservableProperty]
    private bool _isRefreshing;

    /// <summary>
    /// Pending debounce for the search text; each new keystroke cancels it and replaces it, so only
    /// the latest edit can publish.
    /// </summary>
    private CancellationTokenSource _searchCancellationTokenSource;

    [ObservableProperty]
    private int _totalServersCount;

    public FiltersViewModel(FilterStore filterStore)
    {
        this._filterStore = filterStore;
        this._filter = this._filterStore.CurrentFilter;

        // Watches the store's filter object as read here, so edits made to it anywhere reach this
        // handler.
        this._filterStore.CurrentFilter.PropertyChanged += this.OnFilterPropertyChanged;
        this._messenger.Register<ServerLoadingStateMessage>(this, this.OnServerLoadingStateChanged);
    }

    public bool CanRefreshServers
    {
        // CanExecute for RefreshServersCommand; false while a load is in progress.
        get { return !this.IsRefreshing; }
    }

    private void OnServerLoadingStateChanged(object recipient, ServerLoadingStateMessage message)
    {
        this.IsRefreshing = message.IsLoading;
        this.RefreshServersCommand.NotifyCanExecuteChanged();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Re-evaluates the refresh command on every IsRefreshing change, whatever code sets it.
        if (e.PropertyName == nameof(this.IsRefreshing))
        {
            this.RefreshServersCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Example: typing "a" starts a 300 ms wait; typing "b" 100 ms later cancels that wait and
    /// starts a new one, so one message is sent, 300 ms after "b".
    /// </summary>
    private async void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Filter.FilterText))
        {
            this._searchCancellationTokenSource?.Cancel();
            this._searchCancellationTokenSource = new CancellationTokenSource();

            try
            {
                // A cancelled token makes the delay throw TaskCanceledException, caught below, so
                // a superseded keystroke never publishes.
                await Task.Delay(SearchDebounceMilliseconds, this._searchCancellationTokenSource.Token);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    this.UpdateFilterStatus();
                    this._messenger.Send(new FilterChangedMessage(this.Filter));
                });
            }
            catch (TaskCanceledException)
            {
                // Ignore cancelled searches
            }
        }
        else
        {
            // Non-text changes skip the debounce and publish straight away.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                this.UpdateFilterStatus();
                this._messenger.Send(new FilterChangedMessage(this.Filter));
            });
        }
    }

    private void UpdateFilterStatus()
    {
        this.HasActiveFilters = this.Filter.HasActiveFilters();
    }

    [RelayCommand(CanExecute = nameof(CanRefreshServers))]
    private void RefreshServers()
    {
        // Repeats the CanExecute check so a direct call during a load does nothing.
        if (!this.CanRefreshServers)
            return;

        WeakReferenceMessenger.Default.Send(new RefreshServersMessage());
    }

    [RelayCommand]
    private void ResetFilters()
    {
        // Drops any pending search publish before the filter is cleared.
        this._searchCancellationTokenSource?.Cancel();
        this.Filter.Reset();
        this.UpdateFilterStatus();
    }

    public void UpdateServerStats(int total, int filtered, int favorite)
    {
        this.TotalServersCount = total;
        this.FilteredServersCount = filtered;
        this.FavoriteServersCount = favorite;
    }

    /// <summary>
    /// Returns true only when the row passes every enabled criterion; each test is skipped when its
    /// option is off or empty.
    /// </summary>
    public bool ApplyFilter(ServerRow server)
    {
        if (!string.IsNullOrWhiteSpace(this.Filter.FilterText) &&
            !server.Name.Contains(this.Filter.FilterText, StringComparison.OrdinalIgnoreCase))
            return false;

        var selectedMaps = this.Filter.GetSelectedMaps();

        // An empty map selection means any map; the same holds for regions below.
        if (selectedMaps.Any() && !selectedMaps.Contains(server.Map))
            return false;

        var selectedRegions = this.Filter.GetSelectedRegions();

        if (selectedRegions.Any() && !selectedRegions.Contains(server.Region))
            return false;

        if (this.Filter.Favourite && !server.Favorite)
            return false;

        if (this.Filter.Password && server.Server.PasswordRequired)
            return false;

        if (this.Filter.Modded && server.Server.Mods.Count <= 0)
            return false;

        // FirstPerson is compared with true, so a server whose value is null or false fails the
        // first-person filter but passes the third-person one.
        if (this.Filter.FirstPerson && server.Server.FirstPerson != true)
            return false;

        if (this.Filter.ThirdPerson && server.Server.FirstPerson == true)
            return false;

        // A server at 60 of 60 players counts as full and is rejected.
        if (this.Filter.NotFull && server.Server.Players >= server.Server.MaxPlayers)
            return false;

        // Only ping strictly above MaxPing is rejected; equal ping passes.
        if (this.Filter.LowPing && server.Ping > this.Filter.MaxPing)
            return false;

        if (this.Filter.AntiCheat && !server.Server.BattleyeEnabled)
            return false;

        return true;
    }

    public bool CheckHasActiveFilters()
    {
        return this.Filter.HasActiveFilters();
    }
}
