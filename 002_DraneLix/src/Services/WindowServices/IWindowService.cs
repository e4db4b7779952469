namespace DraneLix.Services.WindowServices
{
    /// <summary>
    /// Interface for window services
    /// </summary>
    public interface IWindowService
    {
        /// <summary>
        /// Opens the window
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        Task OpenAsync(CancellationToken ct = default);
    }
}
