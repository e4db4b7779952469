/*
 * Contract to install one file by id, with cancellation, and to cancel the current install.
 */
namespace DraneLix.Services.Mods;

public interface IModInstallService
{
    Task InstallAsync(ulong fileId, CancellationToken ct);
    void CancelCurrent();
}
