/*
 * Async open operation, cancellable, with the same signature as the info service.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services;

public interface IWindowService
{
    Task OpenAsync(CancellationToken ct = default);
}
