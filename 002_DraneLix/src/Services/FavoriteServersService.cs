/*
 * Keeps favorite server addresses in an in-memory, case-insensitive set that is mirrored in the
 * repository. The first call to any public member loads the set from the repository once; after
 * that, reads are served from memory. Writes update memory first, then the repository, and then
 * raise Changed. _gate serializes loading and all writes, while lock(_addresses) guards each
 * access to the set so readers not holding _gate see it consistent.
 */
using DraneLix.DTO;
using DraneLix.Services.db;

namespace DraneLix.Services
{
    public class FavoriteServersService : IFavoriteServersService
    {
        private readonly FavoritesSqliteRepository _repo;

        /// <summary>
        /// Case-insensitive, so "Host:2302" and "host:2302" count as one favorite.
        /// </summary>
        private readonly HashSet<string> _addresses = new(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Volatile so the unlocked fast-path check sees the true written after the load.
        /// </summary>
        private volatile bool _initialized;

        public FavoriteServersService(FavoritesSqliteRepository favoritesRepo)
        {
            _repo = favoritesRepo;
        }

        public event EventHandler? Changed;

        /// <summary>
        /// Follows the same double-checked load as EnsureInitializedAsync. If the repository read
        /// throws, the flag stays false and the next call retries.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_initialized) return;

            await _gate.WaitAsync();

            try
            {
                // Checked again under the semaphore so callers that waited during a load do not
                // reload.
                if (_initialized) return;

                var rows = await _repo.GetAllAsync();
                lock (_addresses)
                {
                    _addresses.Clear();
                    foreach (var r in rows)
                        _addresses.Add(r.Address);
                }

                _initialized = true;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<HashSet<string>> GetAllAsync()
        {
            await EnsureInitializedAsync();
            // Returns a copy so callers can enumerate it without holding the lock.
            lock (_addresses) return new HashSet<string>(_addresses, StringComparer.OrdinalIgnoreCase);
        }

        public async Task<bool> IsFavoriteAsync(string address)
        {
            await EnsureInitializedAsync();
            lock (_addresses) return _addresses.Contains(address);
        }

        public async Task AddAsync(string address)
        {
            // Must run before taking _gate, because the load also takes this non-reentrant
            // semaphore and would otherwise wait on itself.
            await EnsureInitializedAsync();

            await _gate.WaitAsync();
            try
            {
                bool added;
                lock (_addresses) added = _addresses.Add(address);
                // Changed fires only when the set really changed. If the repository write throws,
                // the address stays in memory and no event is raised.
                if (added)
                {
                    await _repo.AddAsync(address);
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
                bool removed;
                lock (_addresses) removed = _addresses.Remove(address);
                if (removed)
                {
                    await _repo.RemoveByAddressAsync(address);
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Unlike AddAsync and RemoveAsync, this raises Changed on every call, since each call
        /// flips the state.
        /// </summary>
        public async Task ToggleAsync(string address)
        {
            await EnsureInitializedAsync();

            await _gate.WaitAsync();
            try
            {
                if (_addresses.Contains(address))
                {
                    lock (_addresses) _addresses.Remove(address);
                    await _repo.RemoveByAddressAsync(address);
                }
                else
                {
                    lock (_addresses) _addresses.Add(address);
                    await _repo.AddAsync(address);
                }

                Changed?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task EnsureInitializedAsync()
        {
            if (_initialized) return;

            await _gate.WaitAsync();
            try
            {
                if (_initialized) return;

                var rows = await _repo.GetAllAsync();
                lock (_addresses)
                {
                    _addresses.Clear();
                    foreach (var r in rows)
                        _addresses.Add(r.Address);
                }

                _initialized = true;
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
