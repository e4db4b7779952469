/*
 * Shared holder for the server list and the selected server, with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.Servers;
using DraneLix.Utils;

namespace DraneLix.Services;

public partial class ServerStore : ObservableObject
{
    [ObservableProperty] public DayZServer? selectedServer;
    public BulkObservableCollection<DayZServer> Servers { get; set; } = new();
}
