/*
 * Holds the loaded server list and the selected server; the list accepts many servers in one
 * AddRange call, which the server update service uses.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.Servers;
using DraneLix.Utils;

namespace DraneLix.Services
{
    public partial class ServerStore : ObservableObject
    {
        [ObservableProperty]
        public DayZServer selectedServer;

        public BulkObservableCollection<DayZServer> Servers { get; set; } = new BulkObservableCollection<DayZServer>();
    }
}
