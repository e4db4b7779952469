/*
 * Contract to register a mutex, reporting success as a boolean, and to unregister it.
 */
namespace DraneLix.Services.Bootstrap;

public interface IMutexRegisterer
{
    bool Register();
    void Unregister();
}
