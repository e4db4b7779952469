/*
 * Looks up sizes as long values for a batch of published file ids and returns them in a read-only
 * dictionary keyed by id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services.Steamworks;

public interface ISteamPublishedFileDetailsService
{
    Task<IReadOnlyDictionary<ulong, long>> GetPublishedFileSizesAsync(IEnumerable<ulong> publishedFileIds, CancellationToken ct = default);
}
