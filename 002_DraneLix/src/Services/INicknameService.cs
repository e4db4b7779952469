/*
 * Contract for the nickname: its stored, normalized and effective values, a validity check, and an
 * async setter that can skip persisting or skip the default fallback.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services;

public interface INicknameService
{
    string GetStored();
    string GetNormalized(string? nickname);
    bool IsValid(string? nickname);
    string GetEffective();
    Task<string> SetAsync(string? nickname, bool persist = true, bool fallbackToDefault = true, CancellationToken ct = default);
}
