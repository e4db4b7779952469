/*
 * Observable shared state for the launched and selected server, with change notifications from the
 * generated properties, plus the list of servers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.DTO;
using DraneLix.Utils;

namespace DraneLix.Services.stores;

public partial class ServerStore : ObservableObject {
    [ObservableProperty] private DayZServer? _launchedServer;

    [ObservableProperty] private DayZServer? _selectedServer;

    public BulkObservableCollection<DayZServer> Servers { get; set; } = new();
}
