// Stand-in for the Steam client library (Facepunch.Steamworks): a Workshop item as a query returns
// it, read from the Steam state folder (see SteamClient.cs) at the time of the query.
namespace Steamworks.Ugc;

public sealed class Item
{
    public ulong Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string[] Tags { get; init; } = [];
    /// <summary>When the item was last changed on the Workshop (UTC).</summary>
    public DateTime Updated { get; init; }
    public long SizeBytes { get; init; }
    public bool IsSubscribed { get; init; }
    public bool IsInstalled { get; init; }
    public bool IsDownloading { get; init; }
    /// <summary>Installed, but older than the Workshop's copy.</summary>
    public bool NeedsUpdate { get; init; }
    /// <summary>The install folder, or null when the item is not installed.</summary>
    public string? Directory { get; init; }
    public long DownloadBytesTotal { get; init; }
    public long DownloadBytesDownloaded { get; init; }
}
