/*
 * Message types sent through the CommunityToolkit messenger between services and view models:
 * state flags, status text, errors, mod progress and server list batches. Each is immutable once
 * built. Those deriving from ValueChangedMessage carry their single payload in Value, and the
 * others expose named properties.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using DraneLix.DTO;
using System.Collections.Generic;
using System.Linq;

namespace DraneLix.Messages;

/// <summary>
/// Carries its one flag under IsAllowed instead of the Value property used by the boolean messages
/// below.
/// </summary>
public class AllowCrosshairMessage
{
    public bool IsAllowed { get; }

    public AllowCrosshairMessage(bool isAllowed)
    {
        IsAllowed = isAllowed;
    }
}

/// <summary>
/// Has no payload; the message type itself is the signal.
/// </summary>
public class AppShoutdownMessage
{
}

public class DayzProcessStateChangedMessage : ValueChangedMessage<bool>
{
    public DayzProcessStateChangedMessage(bool isRunning) : base(isRunning)
    {
    }
}

/// <summary>
/// The flag passed in as isRunning is stored in Value, and the health checker sends it as server
/// availability.
/// </summary>
public class ServerAvailabilityChangedMessage : ValueChangedMessage<bool>
{
    public ServerAvailabilityChangedMessage(bool isRunning) : base(isRunning)
    {
    }
}

public class SteamReadyStateChangedMessage : ValueChangedMessage<bool>
{
    public SteamReadyStateChangedMessage(bool isReady) : base(isReady)
    {
    }
}

public class ServerFetchingErrorMessage
{
    public ServerFetchingErrorMessage(string errorText) => ErrorText = errorText;
    public string ErrorText { get; }
}

/// <summary>
/// Status text travels in Value; nothing here checks it for null or empty.
/// </summary>
public class StatusUpdatedMessage : ValueChangedMessage<string>
{
    public StatusUpdatedMessage(string message) : base(message)
    {
    }
}

public sealed class ModsLoadingStateChangedMessage
{
    public bool IsLoading { get; }
    public bool IsRefresh { get; }

    public ModsLoadingStateChangedMessage(bool isLoading, bool IsRefresh)
    {
        IsLoading = isLoading;
        // The parameter has the same name as the property, so this. is required; without it the
        // parameter would be assigned to itself and the property would stay false.
        this.IsRefresh = IsRefresh;
    }
}

public sealed class ModsStatusUpdatedMessage
{
    public string Text { get; }

    public ModsStatusUpdatedMessage(string text)
    {
        Text = text;
    }
}
 
    public sealed class ModsOperationErrorMessage
    {
        public string ErrorText { get; }

        public ModsOperationErrorMessage(string errorText)
        {
            ErrorText = errorText;
        }
    }
    // Сообщение для обновления списка модов
    public sealed class ModsUpdatedMessage
    {
        public ModsUpdateType UpdateType { get; }

        public ModsUpdatedMessage(ModsUpdateType updateType)
        {
            UpdateType = updateType;
        }
    }
    // Сообщение о состоянии операций с модом (для кнопок)
    public sealed class ModOperationStateMessage
    {
        public ulong PublishedFileId { get; }
        public bool IsInOperation { get; }
        public bool IsNeedCancel { get; }

        /// <summary>
        /// IsNeedCancel defaults to false, so callers that only report whether an operation is
        /// running can omit it.
        /// </summary>
        public ModOperationStateMessage(ulong publishedFileId, bool IsInOperation, bool IsNeedCancel = false)
        {
            PublishedFileId = publishedFileId;
            // Both parameters share their property names, so the this. prefix selects the
            // properties.
            this.IsInOperation = IsInOperation;
            this.IsNeedCancel = IsNeedCancel;
        }
    }

    // Сообщение о прогрессе скачивания мода (для progress bar в карточке)
    public sealed class ModDownloadProgressMessage
    {
        public ulong PublishedFileId { get; }
        public bool IsDownloading { get; }
        public bool IsInstalled { get; }
        public long BytesDownloaded { get; }
        public long BytesTotal { get; }
        
        /// <summary>
        /// Computed on each read and stays between 0 and 100 while BytesDownloaded does not exceed
        /// BytesTotal; 512 of 2048 bytes gives 25. A BytesTotal of zero or less yields 0 instead of
        /// dividing by zero.
        /// </summary>
        public double Percent => BytesTotal > 0 
            ? (double)BytesDownloaded / BytesTotal * 100 
            : 0;

        public ModDownloadProgressMessage(ulong publishedFileId, bool isDownloading, 
            bool isInstalled, long bytesDownloaded, long bytesTotal)
        {
            PublishedFileId = publishedFileId;
            IsDownloading = isDownloading;
            IsInstalled = isInstalled;
            BytesDownloaded = bytesDownloaded;
            BytesTotal = bytesTotal;
        }
    }
   public class ServersDataUpdatedMessage
    {
        public ServersDataUpdatedMessage(List<DayZServer> updatedServers) 
        { 
            UpdatedServers = updatedServers; 
            // The count is taken once here, so items later added to or removed from the list do
            // not change TotalUpdated; a null list throws at this line.
            TotalUpdated = UpdatedServers.Count();
        }
        public List<DayZServer> UpdatedServers { get; }
        public int TotalUpdated { get; }
    }
    public class PopularServersUpdatedMessage
    {
        public List<DayZServer> Servers { get; }
        public int TotalServers { get; }
        public int TotalPlayersOnline { get; }

        /// <summary>
        /// The two totals are passed in separately, not derived from Servers, so nothing checks
        /// them against the list.
        /// </summary>
        public PopularServersUpdatedMessage(List<DayZServer> servers, int totalServers, int totalPlayersOnline)
        {
            Servers = servers;
            TotalServers = totalServers;
            TotalPlayersOnline = totalPlayersOnline;
        }
    }

/// <summary>
/// A batch of servers for the list; Value is deconstructed as (Type, Servers).
/// </summary>
public class ServersUpdatedMessage : ValueChangedMessage<(ServerUpdateType Type, IEnumerable<DayZServer> Servers)>
{
    /// <summary>
    /// The two arguments are packed into one tuple so the base class can hold them as a single
    /// Value.
    /// </summary>
    public ServersUpdatedMessage(ServerUpdateType type, IEnumerable<DayZServer> servers) : base((type, servers))
    {
    }
}

public class ServerLoadingStateMessage
{
    public ServerLoadingStateMessage(bool isLoading, bool isRefreshing)
    {
        IsLoading = isLoading;
        IsRefreshing = isRefreshing;
    }
    public bool IsLoading { get; }
    public bool IsRefreshing { get; }
}

/// <summary>
/// Page progress of a server load. IsActive is false once polling has ended, which hides the
/// grid's loading overlay.
/// </summary>
public class ServerLoadingProgressMessage
{
    public ServerLoadingProgressMessage(bool isPolling, bool isRefreshing, int percent, int processedPages, int totalPages, int serversLoaded)
    {
        // The isPolling argument is stored as IsActive, and isRefreshing as IsRefresh.
        IsActive = isPolling;
        IsRefresh = isRefreshing;
        Percent = percent;
        ProcessedPages = processedPages;
        TotalPages = totalPages;
        ServersLoaded = serversLoaded;
    }
    public bool IsActive { get; }
    public bool IsRefresh { get; }
    public int Percent { get; }
    public int ProcessedPages { get; }
    public int TotalPages { get; }
    public int ServersLoaded { get; }
}

/// <summary>
/// Has no data; asks for the server list to be loaded again.
/// </summary>
public class RefreshServersMessage
{
}

public class RefreshServerPingMessage
{
    public RefreshServerPingMessage(DayZServer server) => Server = server;
    public DayZServer Server { get; }
}

/// <summary>
/// Null values mean the default background.
/// </summary>
public class BackgroundChangedMessage
{
    public BackgroundChangedMessage(string? customBackgroundPath, string? backgroundMode)
    {
        CustomBackgroundPath = customBackgroundPath;
        BackgroundMode = backgroundMode;
    }
    public string? CustomBackgroundPath { get; }
    public string? BackgroundMode { get; }
}
