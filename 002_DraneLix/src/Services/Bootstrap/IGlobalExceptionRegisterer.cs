/*
 * Contract to register the global exception hooks and later unregister them.
 */
namespace DraneLix.Services.Bootstrap;

public interface IGlobalExceptionRegisterer
{
    void Register();
    void Unregister();
}
