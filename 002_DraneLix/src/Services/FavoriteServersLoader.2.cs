/*
 * Copies every favourite address from the favourites service into the store's Favorites collection
 * when Initialize is awaited. Entries are appended without clearing the collection first, so
 * whatever it already holds stays.
 */
namespace DraneLix.Services
{
    public class FavoriteServersLoader
    {
        private readonly IFavoriteServersService _favoriteServersService;
        private readonly FavoriteServersStore _favoriteServersStore;

        public FavoriteServersLoader(
            IFavoriteServersService favoriteServersService,
            FavoriteServersStore favoriteServersStore)
        {
            _favoriteServersService = favoriteServersService;
            _favoriteServersStore = favoriteServersStore;
        }

        public async Task Initialize()
        {
            var favorites = await _favoriteServersService.GetAllAsync();
            foreach (var e in favorites)
            {
                _favoriteServersStore.Favorites.Add(e);
            }
        }
    }
}
