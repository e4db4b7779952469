// Stand-in for the Steam client library (Facepunch.Steamworks): SteamUGC, the Workshop of the app
// given to SteamClient.Init. It works on the files of the Steam state folder (see SteamClient.cs):
// subscribing edits the subscription list, downloading copies the catalogue item's content into the
// install folder, unsubscribing removes the item from the list and its installed files.
using System.Collections.Concurrent;
using System.Text.Json;
using Steamworks.Ugc;

namespace Steamworks;

public static class SteamUGC
{
    private static readonly object SubscriptionsLock = new();

    /// <summary>Bytes done and total of each download in progress.</summary>
    private static readonly ConcurrentDictionary<ulong, (long Done, long Total)> Downloads = new();

    private static string Workshop(string part, params string[] rest) =>
        Path.Combine([SteamClient.StateDir, "workshop", part, SteamClient.AppId.ToString(), .. rest]);

    private static string SubscriptionsFile =>
        Path.Combine(SteamClient.StateDir, "workshop", "subscriptions", SteamClient.AppId + ".txt");

    private static string CatalogDir(ulong id) => Workshop("catalog", id.ToString());

    public static ulong[] GetSubscribedItems()
    {
        lock (SubscriptionsLock)
            return SteamClient.ReadIds(SubscriptionsFile).ToArray();
    }

    /// <summary>Details of the given items; ids the catalogue does not hold are left out.</summary>
    public static Task<Item[]> QueryFilesAsync(IEnumerable<ulong> ids)
    {
        var subscribed = GetSubscribedItems();
        var items = ids.Distinct()
            .Where(id => Directory.Exists(CatalogDir(id)))
            .Select(id => ReadItem(id, subscribed.Contains(id)))
            .ToArray();
        return Task.FromResult(items);
    }

    /// <summary>False when the catalogue does not hold the item.</summary>
    public static Task<bool> SubscribeAsync(ulong id)
    {
        if (!Directory.Exists(CatalogDir(id))) return Task.FromResult(false);
        lock (SubscriptionsLock)
        {
            var ids = SteamClient.ReadIds(SubscriptionsFile);
            if (!ids.Contains(id))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SubscriptionsFile)!);
                File.WriteAllLines(SubscriptionsFile, ids.Append(id).Select(i => i.ToString()));
            }
        }
        return Task.FromResult(true);
    }

    /// <summary>Steam uninstalls an item the user unsubscribes from. False when it was not subscribed.</summary>
    public static Task<bool> UnsubscribeAsync(ulong id)
    {
        lock (SubscriptionsLock)
        {
            var ids = SteamClient.ReadIds(SubscriptionsFile);
            if (!ids.Remove(id)) return Task.FromResult(false);
            File.WriteAllLines(SubscriptionsFile, ids.Select(i => i.ToString()));
        }

        var installed = Workshop("content", id.ToString());
        if (Directory.Exists(installed)) Directory.Delete(installed, true);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Copies the catalogue item's content into a download folder, reporting progress (0 to 1) as the
    /// bytes go, then moves it into the install folder in place of an older copy. False when the
    /// catalogue does not hold the item; a cancelled download leaves nothing behind.
    /// </summary>
    public static async Task<bool> DownloadAsync(ulong id, Action<float>? progress = null, CancellationToken ct = default)
    {
        var source = Path.Combine(CatalogDir(id), "content");
        if (!Directory.Exists(source)) return false;

        var files = new DirectoryInfo(source).GetFiles("*", SearchOption.AllDirectories);
        long total = files.Sum(f => f.Length), done = 0;
        var download = Workshop("downloads", id.ToString());
        var installed = Workshop("content", id.ToString());
        if (Directory.Exists(download)) Directory.Delete(download, true);

        Downloads[id] = (0, total);
        try
        {
            progress?.Invoke(0f);
            var buffer = new byte[81920];
            foreach (var file in files)
            {
                var target = Path.Combine(download, Path.GetRelativePath(source, file.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var input = file.OpenRead();
                await using var output = File.Create(target);
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    Downloads[id] = (done, total);
                    progress?.Invoke((float)done / total);
                }
            }

            Directory.CreateDirectory(download);
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
            Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
            Directory.Move(download, installed);
            // The install folder's time is the Workshop version it holds (see NeedsUpdate).
            Directory.SetLastWriteTimeUtc(installed, ReadItem(id, false).Updated);
            progress?.Invoke(1f);
            return true;
        }
        finally
        {
            Downloads.TryRemove(id, out _);
            if (Directory.Exists(download)) Directory.Delete(download, true);
        }
    }

    private static Item ReadItem(ulong id, bool isSubscribed)
    {
        var dir = CatalogDir(id);
        var content = new DirectoryInfo(Path.Combine(dir, "content"));
        var meta = File.Exists(Path.Combine(dir, "item.json"))
            ? JsonSerializer.Deserialize<CatalogEntry>(File.ReadAllText(Path.Combine(dir, "item.json")), JsonOptions)
            : null;
        var updated = meta?.Updated?.ToUniversalTime() ?? (content.Exists ? content.LastWriteTimeUtc : DateTime.MinValue);
        var installed = Workshop("content", id.ToString());
        var isInstalled = Directory.Exists(installed);
        var isDownloading = Downloads.TryGetValue(id, out var download);

        return new Item
        {
            Id = id,
            Title = meta?.Title ?? string.Empty,
            Description = meta?.Description ?? string.Empty,
            Tags = meta?.Tags ?? [],
            Updated = updated,
            SizeBytes = content.Exists ? content.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0,
            IsSubscribed = isSubscribed,
            IsInstalled = isInstalled,
            IsDownloading = isDownloading,
            NeedsUpdate = isInstalled && Directory.GetLastWriteTimeUtc(installed) < updated,
            Directory = isInstalled ? installed : null,
            DownloadBytesTotal = download.Total,
            DownloadBytesDownloaded = download.Done,
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record CatalogEntry(string? Title, string? Description, string[]? Tags, DateTime? Updated);
}
