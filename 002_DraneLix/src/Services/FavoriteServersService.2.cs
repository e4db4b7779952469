/*
 * Keeps the favourite server addresses in an in-memory set mirrored to a SQLite repository. The
 * set is loaded from the repository on first use by any method, with a check before and inside the
 * semaphore so the load happens once. Writes take the same semaphore, update the set, write to the
 * repository and raise Changed.
 */
using DraneLix.DTO;
using DraneLix.Services.db;

namespace DraneLix.Services
{
    public class FavoriteServersService : IFavoriteServersService
    {
        private readonly FavoritesSqliteRepository _repo;

        /// <summary>
        /// Case-insensitive, so addresses that differ only in letter case count as one favourite.
        /// </summary>
        private readonly HashSet<string> _addresses = new(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _gate = new(1, 1); // защита от гонок
        /// <summary>
        /// Volatile so the check outside the semaphore sees a load finished on another thread.
        /// </summary>
        private volatile bool _initialized;

        public FavoriteServersService(FavoritesSqliteRepository favoritesRepo)
        {
            _repo = favoritesRepo;
        }

        public event EventHandler? Changed;

        public async Task InitializeAsync()
        {
            if (_initialized) return;
            await _gate.WaitAsync();
            try
            {
                // Checked again inside the semaphore because another caller may have finished
                // loading while this one waited.
                if (_initialized) return;
                var favs = await _repo.GetAllAsync();
                lock (_addresses)
                {
                    _addresses.Clear();
                    foreach (var f in favs) _addresses.Add(f.Address);
                }
                _initialized = true;
            }
            finally { _gate.Release(); }
        }

        public async Task<HashSet<string>> GetAllAsync()
        {
            await EnsureInitializedAsync();
            // Returns a copy so callers cannot change the internal set.
            lock (_addresses) return new HashSet<string>(_addresses, StringComparer.OrdinalIgnoreCase);
        }

        public async Task<bool> IsFavoriteAsync(string address)
        {
            await EnsureInitializedAsync();
            lock (_addresses) return _addresses.Contains(address);
        }

        public async Task AddAsync(string address)
        {
            await EnsureInitializedAsync();
            await _gate.WaitAsync();
            try
            {
                // For a duplicate address Add returns false, so nothing is written and Changed is
                // not raised.
                if (_addresses.Add(address))
                {
                    // The set changes before the repository write. If the write throws, the set
                    // keeps the address and Changed is skipped.
                    await _repo.AddAsync(address);      // <-- реальная запись в SQLite
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
            finally { _gate.Release(); }
        }

        public async Task RemoveAsync(string address)
        {
            await EnsureInitializedAsync();
            await _gate.WaitAsync();
            try
            {
                if (_addresses.Remove(address))
                {
                    await _repo.RemoveByAddressAsync(address); // <-- реальная запись в SQLite
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Unlike Add and Remove, Toggle raises Changed on every call, since it always flips the
        /// state.
        /// </summary>
        public async Task ToggleAsync(string address)
        {
            await EnsureInitializedAsync();
            await _gate.WaitAsync();
            try
            {
                if (_addresses.Contains(address))
                {
                    _addresses.Remove(address);
                    await _repo.RemoveByAddressAsync(address);
                }
                else
                {
                    _addresses.Add(address);
                    await _repo.AddAsync(address);
                }
                Changed?.Invoke(this, EventArgs.Empty);
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Same loading steps as InitializeAsync and the same flag, so whichever runs first does
        /// the load.
        /// </summary>
        private async Task EnsureInitializedAsync()
        {
            if (_initialized) return;
            await _gate.WaitAsync();
            try
            {
                if (_initialized) return;
                var favs = await _repo.GetAllAsync();
                lock (_addresses)
                {
                    _addresses.Clear();
                    foreach (var f in favs) _addresses.Add(f.Address);
                }
                _initialized = true;
            }
            finally { _gate.Release(); }
        }
    }
}
