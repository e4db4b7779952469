/*
 * Keeps the set of server addresses in history, cached in memory and persisted through a SQLite
 * repository. The cache loads lazily on the first call of any async member. Changes run one at a
 * time under a semaphore, update the cache and then the repository, and raise Changed. Readers
 * lock the set and return copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraneLix.Services.db;

namespace DraneLix.Services;

public class ServerHistoryService : IServerHistoryService
{
    /// <summary>
    /// The default comparer is case-sensitive, so entries that differ only in case are kept
    /// separately here.
    /// </summary>
    private readonly HashSet<string> _addresses = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ServerHistorySqliteRepository _repository;
    private volatile bool _initialized;

    public ServerHistoryService(ServerHistorySqliteRepository repository = null)
    {
        _repository = repository ?? new ServerHistorySqliteRepository();
    }

    public event EventHandler Changed;

    /// <summary>
    /// Reading this does not trigger loading, so before the first async call it returns an empty
    /// array.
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

    public async Task InitializeAsync()
    {
        await EnsureInitializedAsync();
    }

    public async Task<HashSet<string>> GetAllAsync()
    {
        await EnsureInitializedAsync();
        lock (_addresses)
        {
            // The copy ignores case, so cached entries that differ only in case collapse into one.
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

    /// <summary>
    /// Changed fires only for a new address, and a duplicate add writes nothing to the repository.
    /// Initialization releases _gate before this wait, which matters because SemaphoreSlim is not
    /// reentrant.
    /// </summary>
    public async Task AddAsync(string address)
    {
        await EnsureInitializedAsync();
        await _gate.WaitAsync();
        try
        {
            if (_addresses.Add(address))
            {
                await _repository.AddOrUpdateAsync(address);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(string address)
    {
        await EnsureInitializedAsync();
        await _gate.WaitAsync();
        try
        {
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

            // Changed is raised on either branch, since a toggle always alters the set.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Double-checked loading: the volatile flag skips the semaphore once the cache is loaded, and
    /// the second check keeps a waiting caller from reloading. The flag is set only after a
    /// successful load, so a failed repository read is retried on the next call.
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

    private async Task RefreshCacheAsync()
    {
        var rows = await _repository.GetAllAsync();

        lock (_addresses)
        {
            _addresses.Clear();
            foreach (var row in rows)
            {
                // Rows whose address is blank or whitespace are skipped.
                if (!string.IsNullOrWhiteSpace(row.Address)) _addresses.Add(row.Address);
            }
        }
    }
}
