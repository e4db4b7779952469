/*
 * Restores the last connected server as the selection, once per request cycle. RequestRestoreAsync
 * reads the address from history and tries a match at once. TryApply can then be called again, for
 * example with collection change args as servers arrive, until a match is found. _applied ends the
 * cycle on a match, an existing selection, no saved address or an error. Reset clears all state so
 * a new request can run.
 */
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.stores;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace DraneLix.Managers;

public sealed class LastServerRestoreManager : ILastServerRestoreManager
{
    private readonly ServerHistoryService _historyService;
    private readonly ILogger<LastServerRestoreManager> _logger;
    private readonly ServerStore _serverStore;
    /// <summary>
    /// Set once the cycle is finished, whether or not a server was selected; after that TryApply
    /// does nothing.
    /// </summary>
    private bool _applied;
    private string? _lastAddress;
    private bool _requested;

    public LastServerRestoreManager(ServerStore serverStore, ServerHistoryService historyService, ILogger<LastServerRestoreManager> logger)
    {
        _serverStore = serverStore;
        _historyService = historyService;
        _logger = logger;
    }

    public async Task RequestRestoreAsync()
    {
        if (_requested)
        {
            return;
        }

        // Set before the await, so a second call made while the history lookup is pending returns
        // at once.
        _requested = true;

        try
        {
            if (_serverStore.SelectedServer is not null)
            {
                _applied = true;
                return;
            }

            var lastAddress = await _historyService.GetLastConnectedAddressAsync();
            if (string.IsNullOrWhiteSpace(lastAddress))
            {
                _applied = true;
                return;
            }

            _lastAddress = lastAddress;
            TryApply();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to restore last server selection");
            _applied = true;
        }
    }

    public void TryApply(NotifyCollectionChangedEventArgs? change = null)
    {
        if (_applied)
        {
            return;
        }

        if (_serverStore.SelectedServer is not null)
        {
            _applied = true;
            return;
        }

        var lastAddress = _lastAddress;
        if (string.IsNullOrWhiteSpace(lastAddress))
        {
            return;
        }

        // When a change brings DayZServer items, only those new items are scanned; a change with
        // none, or no change at all, falls back to the whole store.
        var candidates = change?.NewItems?.OfType<DayZServer>();
        if (candidates is null || !candidates.Any())
        {
            candidates = _serverStore.Servers;
        }

        foreach (var server in candidates)
        {
            if (string.Equals(server.Address, lastAddress, StringComparison.OrdinalIgnoreCase))
            {
                _serverStore.SelectedServer = server;
                _applied = true;
                return;
            }
        }
    }

    public void Reset()
    {
        _lastAddress = null;
        _requested = false;
        _applied = false;
    }
}
