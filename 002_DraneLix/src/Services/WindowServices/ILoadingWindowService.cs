/*
 * Adds to window opening: close, setters for progress, status, url and nickname, a welcome
 * transition, and a cancellable wait that returns a string.
 */
namespace DraneLix.Services.WindowServices
{
    public interface ILoadingWindowService : IWindowService
    {
        bool IsShown { get; }
        bool IsExitRequested { get; }

        void Close();
        void SetProgress(double progress);
        void SetStatus(string statusText);
        void SetUrl(string url);
        void SetNickname(string nickname);
        void TransitionToWelcome();

        Task<string> WaitForContinueAsync(CancellationToken ct = default);
    }
}
