/*
 * Keeps the shared server list in ServerStore free of repeats by the key "Ip:QueryPort" and
 * announces additions through the default WeakReferenceMessenger. ProcessServersInBatchesAsync
 * splits a page into chunks of 250 and runs MeasurePingsAsync on each chunk. It then adds the
 * chunk on the application dispatcher via AddUniqueServers and sends a Reset or Add message. The
 * store's list, _uniqueAddresses and _serversByKey are changed together under _addressLock.
 * _serversByKey lets UpdateServerPing and UpdateServerData find a stored server without scanning,
 * with a locked scan of the list as fallback. UpdateFilterOptions derives map, region and version
 * choices with counts from a snapshot of the list.
 */
using System.Collections.Concurrent;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.DTO;
using DraneLix.Services.Server;
using DraneLix.Services.stores;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services
{
    public class UpdateServersContentService : IUpdateServersContentService
    {
        private readonly FilterStore _filterStore;
        private readonly ILogger<UpdateServersContentService> _logger;
        private readonly WeakReferenceMessenger _messenger;
        /// <summary>
        /// Guards the store's Servers list and _uniqueAddresses, neither of which is a concurrent
        /// collection, and keeps compound updates to all three collections in step.
        /// </summary>
        private readonly object _addressLock = new();
        /// <summary>
        /// Counting semaphore with 16 slots; Cleanup disposes it.
        /// </summary>
        private readonly SemaphoreSlim _pingGate = new(initialCount: 16, maxCount: 16);
        private readonly PingService _pingService;
        private readonly ServerStore _serverStore;
        /// <summary>
        /// Keys already added; the return value of HashSet.Add is what rejects repeats in
        /// AddUniqueServers.
        /// </summary>
        private readonly HashSet<string> _uniqueAddresses = new();
        /// <summary>
        /// Maps the same key to the stored instance, so updates change the object the list holds.
        /// </summary>
        private readonly ConcurrentDictionary<string, DayZServer> _serversByKey = new();
        private const int PingBatchSize = 250;


        public UpdateServersContentService(
            ServerStore serverStore,
            FilterStore filterStore,
            PingService pingService,
            ILogger<UpdateServersContentService> logger)
        {
            _serverStore = serverStore;
            _filterStore = filterStore;
            _pingService = pingService;
            _logger = logger;
            // Messages go to recipients registered on the shared default messenger instance.
            _messenger = WeakReferenceMessenger.Default;
        }


        public int GetTotalServersCount()
        {
            // Read under the lock so the count is not taken in the middle of an AddRange or Clear.
            lock (_addressLock) return _serverStore.Servers.Count;
        }

        public async Task ProcessServersInBatchesAsync(List<DayZServer> pageServers, CancellationToken ct, bool isInitialReset)
        {
            // Returns without doing anything for a null or empty list.
            if (pageServers == null || pageServers.Count == 0) return;

            // Materialised so the total is known for logging; 600 servers give chunks of 250, 250
            // and 100.
            var batches = ToBatches(pageServers, PingBatchSize).ToList();
            var totalBatches = batches.Count;
            _logger.LogInformation(
                "Processing {Servers} servers in {Batches} batches (batch size: {BatchSize})",
                pageServers.Count, totalBatches, PingBatchSize);

            // When isInitialReset is true, the first chunk that adds anything sends Reset and
            // later chunks send Add; when it is false, every chunk sends Add.
            var firstBatch = isInitialReset;
            var batchIndex = 0;

            foreach (var batch in batches)
            {
                ct.ThrowIfCancellationRequested();
                batchIndex++;

                // With ConfigureAwait(false), the rest of the loop may continue off the UI thread,
                // which is why the add below is sent to the dispatcher.
                await MeasurePingsAsync(batch, ct).ConfigureAwait(false);

                int added = 0;
                // Awaiting InvokeAsync waits until the add has run on the dispatcher thread, so
                // added is set before it is logged and tested.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    added = AddUniqueServers(batch).Count;
                });

                _logger.LogInformation(
                    "Batch {Index}/{Total}: added {Added} unique servers (skipped {Skipped})",
                    batchIndex, totalBatches, added, batch.Count - added);

                // A chunk whose servers were all repeats sends nothing and does not use up the
                // Reset.
                if (added > 0)
                {
                    if (firstBatch)
                    {
                        _logger.LogDebug("Sending ServersUpdatedMessage.Reset for first batch (Count={Count})",
                            batch.Count);
                        _messenger.Send(new ServersUpdatedMessage(ServerUpdateType.Reset, batch));
                        firstBatch = false;
                    }
                    else
                    {
                        _logger.LogDebug("Sending ServersUpdatedMessage.Add for batch (Count={Count})", batch.Count);
                        _messenger.Send(new ServersUpdatedMessage(ServerUpdateType.Add, batch));
                    }
                }
            }
        }


        public List<DayZServer> AddUniqueServers(IEnumerable<DayZServer> servers)
        {
            // A null sequence gives an empty list.
            if (servers == null) return [];

            List<DayZServer> newlyAdded;
            lock (_addressLock)
            {
                newlyAdded = servers
                    .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Ip))
                    .Where(s => _uniqueAddresses.Add($"{s.Ip}:{s.QueryPort}"))
                    .ToList();

                if (newlyAdded.Count > 0)
                {
                    // New servers are appended to the store and indexed by the same key, so the
                    // ping and data updates can find them quickly.
                    _serverStore.Servers.AddRange(newlyAdded);

                    foreach (var server in newlyAdded)
                    {
                        var key = $"{server.Ip}:{server.QueryPort}";
                        _serversByKey[key] = server;
                    }
                }
            }

            return newlyAdded;
        }

        public DayZServer? UpdateServerPing(string serverKey, int ping)
        {
            // A blank key is logged as a warning and gives null.
            if (string.IsNullOrWhiteSpace(serverKey))
            {
                _logger.LogWarning("[UpdateServerPing] Invalid server key: {ServerKey}", serverKey);
                return null;
            }

            // Fast path: a lock-free read of the concurrent index, and the ping is written onto
            // the shared stored instance.
            if (_serversByKey.TryGetValue(serverKey, out var server))
            {
                var oldPing = server.Ping;
                server.Ping = ping;

                _logger.LogTrace(
                    "[UpdateServerPing] Updated ping for {ServerKey}:  {OldPing} -> {NewPing}",
                    serverKey, oldPing, ping);

                return server;
            }

            lock (_addressLock)
            {
                // Fallback scan under the lock builds each key the same way. A hit is put into the
                // index so later calls take the fast path.
                var fallbackServer = _serverStore.Servers.FirstOrDefault(s => $"{s.Ip}:{s.QueryPort}" == serverKey);
                if (fallbackServer != null)
                {
                    var oldPing = fallbackServer.Ping;
                    fallbackServer.Ping = ping;

                    _serversByKey[serverKey] = fallbackServer;

                    _logger.LogTrace(
                        "[UpdateServerPing] Updated ping for {ServerKey} (fallback): {OldPing} -> {NewPing}",
                        serverKey, oldPing, ping);

                    return fallbackServer;
                }
            }

            _logger.LogTrace("[UpdateServerPing] Server not found:  {ServerKey}", serverKey);
            return null;
        }

        /// <summary>
        /// Copies the refreshed values of a server (ping, players, name, details...) onto the
        /// stored server of that key and returns it, or null for an unknown key. The identity
        /// (Ip, QueryPort) and the interface state (favourite, expanded) stay as they are.
        /// </summary>
        public DayZServer? UpdateServerData(string serverKey, DayZServer fresh)
        {
            // Same lookup as UpdateServerPing, but without the blank-key check, and a server found
            // by the fallback scan is not added to _serversByKey.
            if (!_serversByKey.TryGetValue(serverKey, out var server))
            {
                lock (_addressLock) server = _serverStore.Servers.FirstOrDefault(s => $"{s.Ip}:{s.QueryPort}" == serverKey);
            }

            if (server is null)
            {
                _logger.LogTrace("[UpdateServerData] Server not found:  {ServerKey}", serverKey);
                return null;
            }

            // The copy runs outside _addressLock, one property at a time, onto the instance the
            // list holds.
            server.Ping = fresh.Ping;
            server.GamePort = fresh.GamePort;
            server.SteamId = fresh.SteamId;
            server.Name = fresh.Name;
            server.AppId = fresh.AppId;
            server.GameDir = fresh.GameDir;
            server.Product = fresh.Product;
            server.Version = fresh.Version;
            server.Region = fresh.Region;
            server.Map = fresh.Map;
            server.GameType = fresh.GameType;
            server.Players = fresh.Players;
            server.MaxPlayers = fresh.MaxPlayers;
            server.Bots = fresh.Bots;
            server.IsSecure = fresh.IsSecure;
            server.BattleyeEnabled = fresh.BattleyeEnabled;
            server.IsDedicated = fresh.IsDedicated;
            server.OS = fresh.OS;
            server.PasswordRequired = fresh.PasswordRequired;
            server.FirstPerson = fresh.FirstPerson;
            server.PlayerQueue = fresh.PlayerQueue;
            server.Time = fresh.Time;
            server.TimeAcceleration = fresh.TimeAcceleration;
            server.Official = fresh.Official;
            server.Description = fresh.Description;
            server.Mods = fresh.Mods;
            server.Tags = fresh.Tags;
            server.LastSeen = fresh.LastSeen;
            return server;
        }

        public void ClearServers()
        {
            // All three collections are cleared under one lock, so the key set never remembers a
            // server that is missing from the list.
            lock (_addressLock)
            {
                _serverStore.Servers.Clear();
                _uniqueAddresses.Clear();
                _serversByKey.Clear();

                _logger.LogDebug("Cleared all servers, address cache, and server key cache");
            }
        }

        public void UpdateFilterOptions()
        {
            _logger.LogDebug("Updating filter options");

            // Each update takes its own snapshot of the list.
            UpdateAvailableMaps();
            UpdateAvailableRegions();
            UpdateAvailableVersions();

            _logger.LogDebug("Filter options updated");
        }

        private List<DayZServer> GetServersSnapshot()
        {
            // Copied under the lock so the grouping below works on a stable list while other
            // threads add servers.
            lock (_addressLock) return _serverStore.Servers.ToList();
        }

        private void UpdateAvailableMaps()
        {
            // Map names are trimmed and grouped without regard to case, and each group keeps the
            // spelling of its first member; "Chernarus" and " chernarus " become one entry
            // "Chernarus" with count 2.
            var uniqueMaps = GetServersSnapshot()
                .Where(s => !string.IsNullOrWhiteSpace(s.Map))
                .GroupBy(s => s.Map.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.Key, Count: g.Count()))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _logger.LogDebug(
                "Found {Count} unique maps: {Maps}",
                uniqueMaps.Count,
                string.Join(", ", uniqueMaps.Select(m => m.Name)));

            _filterStore.CurrentFilter.UpdateAvailableMaps(uniqueMaps);
        }

        private void UpdateAvailableRegions()
        {
            // Regions go through ToString, so null regions and blank text drop out before grouping
            // the same way as maps.
            var uniqueRegions = GetServersSnapshot()
                .Select(s => s.Region?.ToString()?.Trim())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .GroupBy(r => r!, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.Key, Count: g.Count()))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _logger.LogDebug(
                "Found {Count} unique regions: {Regions}",
                uniqueRegions.Count,
                string.Join(", ", uniqueRegions.Select(r => r.Name)));

            _filterStore.CurrentFilter.UpdateAvailableRegions(uniqueRegions);
        }

        private void UpdateAvailableVersions()
        {
            // Versions are handled like regions: converted to text, trimmed, grouped without
            // regard to case, counted and sorted by name.
            var uniqueVersions = GetServersSnapshot()
                .Select(s => s.Version?.ToString()?.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .GroupBy(v => v!, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.Key, Count: g.Count()))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _logger.LogDebug(
                "Found {Count} unique versions: {Versions}",
                uniqueVersions.Count,
                string.Join(", ", uniqueVersions.Select(v => v.Name)));

            _filterStore.CurrentFilter.UpdateAvailableVersions(uniqueVersions);
        }

        private async Task MeasurePingsAsync(IEnumerable<DayZServer> servers, CancellationToken ct)
        {
            // Selects non-null servers with a null or zero Ping, a non-blank Ip and a positive
            // QueryPort, then logs how many qualify.
            var serversToPing = servers
                .Where(s => s != null)
                .Where(s => s?.Ping == null || s.Ping == 0)
                .Where(s => !string.IsNullOrWhiteSpace(s.Ip) && s.QueryPort > 0)
                .ToList();

            if (serversToPing.Count == 0) return;

            _logger.LogInformation("Measuring ping for {Count} servers...", serversToPing.Count);
        }

        private static IEnumerable<List<DayZServer>> ToBatches(List<DayZServer> items, int batchSize)
        {
            // A size of zero or below is treated as 1.
            if (batchSize <= 0) batchSize = 1;

            var current = new List<DayZServer>(batchSize);
            foreach (var item in items)
            {
                current.Add(item);
                if (current.Count >= batchSize)
                {
                    yield return current;
                    // A fresh list after each yield keeps an already yielded chunk from being
                    // changed, and the final partial chunk is yielded after the loop.
                    current = new List<DayZServer>(batchSize);
                }
            }

            if (current.Count > 0)
                yield return current;
        }

        public void Cleanup()
        {
            _logger.LogInformation("Cleaning up UpdateServersContentService");

            _logger.LogDebug("Disposing ping gate semaphore");
            // Null-conditional dispose of the semaphore.
            _pingGate?.Dispose();

            _logger.LogDebug("Clearing loaded server addresses and caches");
            // Unlike ClearServers, the store's list is left as it is. Once the keys are gone,
            // AddUniqueServers would accept servers that are already in the list again.
            lock (_addressLock)
            {
                _uniqueAddresses.Clear();
                _serversByKey.Clear();
            }

            _logger.LogInformation("UpdateServersContentService cleanup completed");
        }
    }
}
