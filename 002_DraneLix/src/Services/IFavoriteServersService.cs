/*
 * Async contract for a string-keyed set of server addresses, with membership checks, toggling and
 * a Changed event.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraneLix.Services;

public interface IFavoriteServersService
{
    Task InitializeAsync();
    /// <summary>
    /// Returned as a HashSet, so each address appears at most once.
    /// </summary>
    Task<HashSet<string>> GetAllAsync();
    Task<bool> IsFavoriteAsync(string address);
    Task AddAsync(string address);
    Task RemoveAsync(string address);
    Task ToggleAsync(string address);
    event EventHandler Changed;
}
