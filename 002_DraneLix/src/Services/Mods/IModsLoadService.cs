/*
 * Contract that loads the workshop item list asynchronously under a cancellation token.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Mods;

public interface IModsLoadService
{
    Task<List<WorkshopItem>> LoadAsync(CancellationToken ct);
}
