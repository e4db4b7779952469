using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.DTO;

/// <summary>
/// One grid row: a server with the flags the grid shows beside it. Rows are found by instance,
/// so equality is by reference.
/// </summary>
public partial class ServerRow : ObservableObject
{
    public DayZServer Server { get; private set; } = new();

    [ObservableProperty]
    private bool _favorite;

    [ObservableProperty]
    private bool _joined;

    /// <summary>
    /// -1 while the server has not been pinged.
    /// </summary>
    [ObservableProperty]
    private int _ping = -1;

    [ObservableProperty]
    private bool _isModsExpanded;

    /// <summary>"ip:queryport", the key of favourites, history and the search index.</summary>
    public string Address => Server.Address;

    public string Name => Server.Name;

    public string Map => Server.Map;

    public string Region => Server.Region;

    public string Version => Server.Version;

    public int MaxPlayers => Server.MaxPlayers;

    public Task InitAsync(DayZServer server, bool isFavorite, bool isJoined)
    {
        Server = server;
        Favorite = isFavorite;
        Joined = isJoined;
        Ping = server.Ping ?? -1;
        return Task.CompletedTask;
    }
}
