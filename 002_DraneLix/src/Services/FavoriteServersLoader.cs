/*
 * Initialize copies every saved favorite address from the favorites service into the shared
 * store's Favorites collection, adding to whatever it already holds.
 */
using DraneLix.Services.db;
using DraneLix.Services.stores;
using System.Runtime.CompilerServices;

namespace DraneLix.Services
{
    public class FavoriteServersLoader
    {
        private readonly IFavoriteServersService _favoriteServersService;
        private readonly FavoriteServersStore _favoriteServersStore;

        public FavoriteServersLoader(IFavoriteServersService favoriteServersService, FavoriteServersStore favoriteServersStore)
        {
            _favoriteServersService = favoriteServersService;
            _favoriteServersStore = favoriteServersStore;
        }

        public async Task Initialize()
        {
            // Each returned address is added in the order the service yields it, and nothing is
            // removed first.
            foreach (var favorite in await _favoriteServersService.GetAllAsync()) 
            {
                _favoriteServersStore.Favorites.Add(favorite);
            }
        }
    }
}
