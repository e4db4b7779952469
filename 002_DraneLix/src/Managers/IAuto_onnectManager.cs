namespace DraneLix.Managers;

public interface IAutoСonnectManager
{
    /// <summary>
    /// Returns a task so the attempt can be awaited without blocking the UI thread.
    /// </summary>
    Task TryAutoConnectAsync();
}
