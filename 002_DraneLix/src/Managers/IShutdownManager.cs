/*
 * Contract for an asynchronous, cancellable shutdown run with a given exit code.
 */
namespace DraneLix.Managers;

public interface IShutdownManager
{
    Task RunAsync(int exitCode, CancellationToken ct = default);
}
