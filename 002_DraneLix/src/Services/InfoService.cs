/*
 * OpenAsync does nothing: it returns an already completed task and ignores the token.
 */
namespace DraneLix.Services
{
    public partial class InfoService : IInfoService
    {
        public Task OpenAsync(CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }
    }
}
