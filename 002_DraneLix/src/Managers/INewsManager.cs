/*
 * Contract that loads the latest news, given a count, into a NewsLoadResult.
 */
namespace DraneLix.Managers;

public interface INewsManager
{
    Task<NewsLoadResult> LoadLatestAsync(int count);
}
