/*
 * Async folder choice from an optional starting path; the result may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services;

public interface IFolderPicker
{
    Task<string?> PickFolderAsync(string? initialPath = null, CancellationToken ct = default);
}
