/*
 * Contract that removes a published file from a given install directory, with cancellation.
 */
namespace DraneLix.Services.Mods;

public interface IModRemoveService
{
    Task RemoveAsync(ulong publishedFileId, string installDir, CancellationToken ct = default);
}
