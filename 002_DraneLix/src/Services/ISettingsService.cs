/*
 * Loads and saves a Settings object asynchronously; both calls accept an optional cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using DraneLix.DTO;

namespace DraneLix.Services;

public interface ISettingsService
{
    Task<Settings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(Settings settings, CancellationToken ct = default);
}
