/*
 * Contract for one asynchronous automatic connect attempt that returns no value.
 */
namespace DraneLix.Managers;

public interface IAutoConnectManager
{
    Task TryAutoConnectAsync();
}
