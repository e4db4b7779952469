using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.DTO;

/// <summary>
/// One mod of the mods list: a Steam Workshop item, or a local mod folder (IsLocal, with
/// PublishedFileId 0). Equality stays by reference, since stores keep items in sets.
/// </summary>
public partial class WorkshopItem : ObservableObject
{
    public ulong PublishedFileId { get; init; }

    public bool IsLocal { get; init; }

    [ObservableProperty] private string _title = string.Empty;

    [ObservableProperty] private string _description = string.Empty;

    [ObservableProperty] private IReadOnlyList<string> _tags = [];

    [ObservableProperty] private DateTime _timeUpdated;

    [ObservableProperty] private long _fileSize;

    /// <summary>
    /// Null while the item is not installed.
    /// </summary>
    [ObservableProperty] private string? _installDirectory;

    [ObservableProperty] private bool _isSubscribed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsItemReady))] private bool _isInstalled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsItemReady))] private bool _isDownloading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsItemReady))] private bool _isOutdated;

    [ObservableProperty] private long _downloadBytesDownloaded;

    [ObservableProperty] private long _downloadBytesTotal;

    [ObservableProperty] private bool _isDetailsExpanded;

    [ObservableProperty] private bool _isSelectedForRemoval;

    /// <summary>
    /// Only local mods can be left out of a launch.
    /// </summary>
    [ObservableProperty] private bool _isEnabledForLaunch = true;

    /// <summary>
    /// Installed, not downloading and up to date: the mod can be used as it is.
    /// </summary>
    public bool IsItemReady => IsInstalled && !IsDownloading && !IsOutdated;

    /// <summary>
    /// A local mod folder: its name is the title, its files give the size and its last write the
    /// update time.
    /// </summary>
    public static WorkshopItem FromLocalFolder(string path)
    {
        var dir = new DirectoryInfo(path);
        return new WorkshopItem
        {
            IsLocal = true,
            Title = dir.Name,
            InstallDirectory = path,
            IsInstalled = true,
            FileSize = dir.Exists ? dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0,
            TimeUpdated = dir.LastWriteTime,
        };
    }
}
