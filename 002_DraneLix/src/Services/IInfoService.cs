/*
 * Single async open operation, cancellable through an optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services;

public interface IInfoService
{
    Task OpenAsync(CancellationToken ct = default);
}
