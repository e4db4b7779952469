/*
 * Keeps an in-memory set of server addresses mirrored from the repository and raises Changed after
 * each write. EnsureInitializedAsync loads the set once, lazily, on the first async call. Writes
 * then update the set and the repository under the single-slot _gate, while reads lock the set
 * itself. Callers receive copies, never the live set.
 */
using DraneLix.DTO;
using DraneLix.Services.db;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services;

public class ServerHistoryService : IServerHistoryService
{
    private readonly ServerHistorySqliteRepository _repository;
    /// <summary>
    /// Uses the default comparer, so matching is ordinal and case-sensitive, unlike the copy
    /// GetAllAsync returns.
    /// </summary>
    private readonly HashSet<string> _addresses = new();
    /// <summary>
    /// Not reentrant: each public method finishes EnsureInitializedAsync before waiting here,
    /// because a second wait inside one call would block forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _initialized;

    public event EventHandler? Changed;

    public ServerHistoryService(ServerHistorySqliteRepository? repository = null)
    {
        _repository = repository ?? new ServerHistorySqliteRepository();
    }

    public async Task InitializeAsync()
    {
        await EnsureInitializedAsync();
    }

    /// <summary>
    /// The copy uses OrdinalIgnoreCase, so two stored addresses that differ only in case merge into
    /// one entry, while IsInHistoryAsync still matches case exactly.
    /// </summary>
    public async Task<HashSet<string>> GetAllAsync()
    {
        await EnsureInitializedAsync();
        lock (_addresses)
        {
            return new HashSet<string>(_addresses, StringComparer.OrdinalIgnoreCase);
        }
    }

    public async Task<bool> IsInHistoryAsync(string address)
    {
        await EnsureInitializedAsync();
        lock (_addresses)
        {
            return _addresses.Contains(address);
        }
    }

    public async Task AddAsync(string address)
    {
        await EnsureInitializedAsync();
        await _gate.WaitAsync();
        try
        {
            // Blank addresses are dropped only after initialization and the gate wait, without
            // touching the repository or raising Changed.
            if (string.IsNullOrWhiteSpace(address))
            {
                return;
            }

            lock (_addresses)
            {
                _addresses.Add(address);
            }

            // The cache is updated first, so if the repository call throws, the address stays
            // cached and Changed is not raised.
            await _repository.AddOrUpdateAsync(address);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> GetLastConnectedAddressAsync()
    {
        await EnsureInitializedAsync();
        // Reads the repository rather than the cache; a missing record or a blank address yields
        // null.
        var last = (await _repository.GetAllAsync(1)).FirstOrDefault();
        return string.IsNullOrWhiteSpace(last?.Address) ? null : last.Address;
    }

    public async Task RemoveAsync(string address)
    {
        await EnsureInitializedAsync();
        await _gate.WaitAsync();
        try
        {
            // The repository is touched only when the address was cached, so an address absent
            // from the cache stays in the repository.
            if (_addresses.Remove(address))
            {
                await _repository.RemoveByAddressAsync(address);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ToggleAsync(string address)
    {
        await EnsureInitializedAsync();
        await _gate.WaitAsync();
        try
        {
            // Flips membership either way, and Changed is raised in both cases.
            if (_addresses.Contains(address))
            {
                _addresses.Remove(address);
                await _repository.RemoveByAddressAsync(address);
            }
            else
            {
                _addresses.Add(address);
                await _repository.AddOrUpdateAsync(address);
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Does not call EnsureInitializedAsync, so it stays empty until an async member has loaded the
    /// cache.
    /// </summary>
    public IReadOnlyCollection<string> HistoryAddresses
    {
        get
        {
            lock (_addresses)
            {
                return _addresses.ToArray();
            }
        }
    }

    /// <summary>
    /// Double-checked: once the volatile flag is set, the gate is skipped. If RefreshCacheAsync
    /// throws, the flag stays false and the next call retries.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (_initialized)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            if (_initialized)
            {
                return;
            }

            await RefreshCacheAsync();
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the whole cache and skips blank addresses.
    /// </summary>
    private async Task RefreshCacheAsync()
    {
        var all = await _repository.GetAllAsync();
        lock (_addresses)
        {
            _addresses.Clear();
            foreach (var item in all)
            {
                if (!string.IsNullOrWhiteSpace(item.Address))
                {
                    _addresses.Add(item.Address);
                }
            }
        }
    }
}
