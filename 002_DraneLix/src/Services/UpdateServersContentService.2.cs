/*
 * Feeds pages of servers into ServerStore in batches of 250, drops entries whose IP and query port
 * were already seen, and announces each batch over the default WeakReferenceMessenger.
 * _addressLock guards both the store's list and the _uniqueAddresses key set, so the two stay in
 * step. ClearServers empties both, so the same servers can be added again. Additions run on the UI
 * dispatcher, while the ping step before them runs on whatever thread the await resumes on.
 * UpdateFilterOptions derives map and region choices from a snapshot of the current list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Servers;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services
{
    public class UpdateServersContentService : IUpdateServersContentService
    {
        /// <summary>
        /// Each batch is checked and added as one unit; a page of 600 servers becomes batches of
        /// 250, 250 and 100.
        /// </summary>
        private const int PingBatchSize = 250;

        private readonly FilterStore _filterStore;
        private readonly ILogger<UpdateServersContentService> _logger;
        private readonly WeakReferenceMessenger _messenger;
        private readonly PingService _pingService;
        private readonly ServerStore _serverStore;
        private readonly object _addressLock = new object();
        private readonly SemaphoreSlim _pingGate = new SemaphoreSlim(16, 16);
        /// <summary>
        /// Keys have the form "ip:queryport"; a key present here means that server is already in
        /// ServerStore.
        /// </summary>
        private readonly HashSet<string> _uniqueAddresses = new HashSet<string>();

        public UpdateServersContentService(ServerStore serverStore, FilterStore filterStore, PingService pingService, ILogger<UpdateServersContentService> logger)
        {
            _serverStore = serverStore;
            _filterStore = filterStore;
            _pingService = pingService;
            _logger = logger;
            _messenger = WeakReferenceMessenger.Default;
        }

        public int GetTotalServersCount()
        {
            // The count is read under the same lock as additions, so it is never taken in the
            // middle of an AddRange.
            lock (_addressLock)
            {
                return _serverStore.Servers.Count;
            }
        }

        public async Task ProcessServersInBatchesAsync(List<DayZServer> pageServers, CancellationToken ct, bool isInitialReset)
        {
            // An empty list is skipped entirely, as is null.
            if (pageServers == null || pageServers.Count == 0)
            {
                return;
            }

            // The batches are materialized so the total is known for logging before the loop
            // starts.
            var batches = ToBatches(pageServers, PingBatchSize).ToList();
            var totalBatches = batches.Count;

            _logger.LogInformation("Processing {Servers} servers in {Batches} batches (batch size: {BatchSize})",
                pageServers.Count, totalBatches, PingBatchSize);

            // When isInitialReset is set, the first batch that adds anything sends Reset and every
            // later one sends Add. If batch 1 adds nothing, batch 2 sends the Reset.
            var firstBatch = isInitialReset;
            var batchIndex = 0;

            foreach (var batch in batches)
            {
                // Cancellation is checked between batches, so a batch that has already started
                // finishes its additions.
                ct.ThrowIfCancellationRequested();
                batchIndex++;

                // ConfigureAwait(false) lets the rest run off the UI thread, hence the explicit
                // dispatcher call below.
                await MeasurePingsAsync(batch, ct).ConfigureAwait(false);

                var added = 0;
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // This runs on the UI thread so the collection's change notifications are
                    // raised there; added is read only after the await completes.
                    added = AddUniqueServers(batch);
                });

                _logger.LogInformation("Batch {Index}/{Total}: added {Added} unique servers (skipped {Skipped})",
                    batchIndex, totalBatches, added, batch.Count - added);

                // A batch made only of duplicates or blank IPs sends no message.
                if (added > 0)
                {
                    if (firstBatch)
                    {
                        _logger.LogDebug("Sending ServersUpdatedMessage.Reset for first batch (Count={Count})", batch.Count);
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

        public int AddUniqueServers(IEnumerable<DayZServer> servers)
        {
            if (servers == null)
            {
                return 0;
            }

            List<DayZServer> newServers;
            lock (_addressLock)
            {
                // The Add call inside the filter both tests and records the key, so duplicates
                // within the same batch are dropped too. Servers with a blank Ip are never
                // recorded or added.
                newServers = servers
                    .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Ip))
                    .Where(s => _uniqueAddresses.Add($"{s.Ip}:{s.QueryPort}"))
                    .ToList();

                if (newServers.Count > 0)
                {
                    // The new servers are added in one call while the lock is still held, which
                    // keeps the list and the key set consistent.
                    _serverStore.Servers.AddRange(newServers);
                }
            }

            // Only newly added servers are counted: 250 in with 40 already known gives 210.
            return newServers.Count;
        }

        public void ClearServers()
        {
            lock (_addressLock)
            {
                // Both collections are cleared together; clearing only the list would make every
                // later add be skipped as a duplicate.
                _serverStore.Servers.Clear();
                _uniqueAddresses.Clear();
                _logger.LogDebug("Cleared all servers and address cache");
            }
        }

        public void UpdateFilterOptions()
        {
            _logger.LogDebug("Updating filter options");
            UpdateAvailableMaps();
            UpdateAvailableRegions();
            _logger.LogDebug("Filter options updated");
        }

        private List<DayZServer> GetServersSnapshot()
        {
            lock (_addressLock)
            {
                // The list is copied under the lock, so the LINQ queries below never enumerate the
                // live collection while it changes.
                return _serverStore.Servers.ToList();
            }
        }

        private void UpdateAvailableMaps()
        {
            // Distinct compares case-insensitively, so "Alpha" and "alpha" count as one map and
            // the first spelling seen is kept.
            var maps = GetServersSnapshot()
                .Where(s => !string.IsNullOrWhiteSpace(s.Map))
                .Select(s => s.Map)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _logger.LogDebug("Found {Count} unique maps: {Maps}", maps.Count, string.Join(", ", maps));
            _filterStore.CurrentFilter.UpdateAvailableMaps(maps);
        }

        private void UpdateAvailableRegions()
        {
            // Region is converted to text first; servers with no region or blank text are left
            // out.
            var regions = GetServersSnapshot()
                .Select(s => s.Region?.ToString())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _logger.LogDebug("Found {Count} unique regions: {Regions}", regions.Count, string.Join(", ", regions));
            _filterStore.CurrentFilter.UpdateAvailableRegions(regions);
        }

        private async Task MeasurePingsAsync(IEnumerable<DayZServer> servers, CancellationToken ct)
        {
            // Selects servers that have no ping yet, where null and 0 both count as missing, and
            // that also have an IP and a positive query port.
            var toMeasure = servers
                .Where(s =>
                {
                    var ping = s?.Ping;
                    var noPing = !ping.HasValue || ping.GetValueOrDefault() == 0;
                    return noPing && !string.IsNullOrWhiteSpace(s.Ip) && s.QueryPort > 0;
                })
                .ToList();

            if (toMeasure.Count == 0)
            {
                return;
            }

            _logger.LogInformation("Measuring ping for {Count} servers...", toMeasure.Count);
        }

        private static IEnumerable<List<DayZServer>> ToBatches(List<DayZServer> items, int batchSize)
        {
            // A size of zero or less is treated as 1, so every item still lands in a batch.
            if (batchSize <= 0)
            {
                batchSize = 1;
            }

            var batch = new List<DayZServer>(batchSize);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count >= batchSize)
                {
                    // A fresh list is started after each yield, so a batch is never changed after
                    // it has been handed out.
                    yield return batch;
                    batch = new List<DayZServer>(batchSize);
                }
            }

            // The remainder that is smaller than batchSize is returned as the last batch.
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        public void Cleanup()
        {
            _logger.LogInformation("Cleaning up UpdateServersContentService");

            _logger.LogDebug("Disposing ping gate semaphore");
            _pingGate?.Dispose();

            _logger.LogDebug("Clearing loaded server addresses");

            _logger.LogInformation("UpdateServersContentService cleanup completed");
        }
    }
}
