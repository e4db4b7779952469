/*
 * Contract that exposes a single LaunchSetup call with no arguments or result.
 */
namespace DraneLix.Services.Bootstrap;

public interface IAdminSetuperService
{
    void LaunchSetup();
}
