/*
 * Contract for loading popular servers per list mode and for toggling or checking favorites by
 * address, with events for favorite and history changes.
 */
namespace DraneLix.Managers;

public interface IPromotedServersManager
{
    event EventHandler? FavoritesChanged;
    event EventHandler? HistoryChanged;
    void Initialize();
    Task LoadPopularServers(ViewModels.MainWindow.MainViewModel.ServerListMode mode);
    Task ToggleFavoriteAsync(DTO.DayZServer server);
    bool IsServerFavorite(string address);
}
