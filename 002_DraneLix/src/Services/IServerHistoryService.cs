/*
 * Same shape as the favorites contract, plus HistoryAddresses, a synchronous read-only view that
 * callers read without awaiting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraneLix.Services;

public interface IServerHistoryService
{
    IReadOnlyCollection<string> HistoryAddresses { get; }
    Task InitializeAsync();
    Task<HashSet<string>> GetAllAsync();
    Task<bool> IsInHistoryAsync(string address);
    Task AddAsync(string address);
    Task RemoveAsync(string address);
    Task ToggleAsync(string address);
    event EventHandler Changed;
}
