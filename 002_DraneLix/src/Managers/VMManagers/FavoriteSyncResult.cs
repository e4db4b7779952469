using DraneLix.DTO;

namespace DraneLix.Managers.VMManagers;

/// <summary>
/// Represents the result of synchronizing favorite servers with server rows.
/// </summary>
/// <param name="Updates">List of server rows whose favorite status was changed.</param>
/// <param name="Favorites">Updated set of favorite servers, keyed as "IP:Port".</param>
public sealed record FavoriteSyncResult(
    IReadOnlyList<ServerRowFavoriteUpdate> Updates,
    HashSet<string> Favorites);

/// <summary>
/// Represents a pending favorite status update for a specific server row.
/// </summary>
/// <param name="Row">Server row to update.</param>
/// <param name="IsFavorite">Target favorite state for the server row.</param>
public sealed record ServerRowFavoriteUpdate(ServerRow Row, bool IsFavorite);
