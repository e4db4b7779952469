using Microsoft.Win32;
using System.Threading.Tasks;

namespace DraneLix.Services
{
    public sealed class WPFFolderPicker : IFolderPicker
    {
        /// <summary>
        /// ShowDialog is modal, so the returned task is already complete; the token is not
        /// consulted.
        /// </summary>
        public Task<string?> PickFolderAsync(string? initialPath = null, CancellationToken ct = default)
        {
            var dialog = new OpenFolderDialog
            {
                InitialDirectory = initialPath ?? string.Empty,
                Title = LocalizationManager.GetString("FolderPicker_SelectGameClientFolder_Title"),
            };
            // A null result from ShowDialog counts as cancelled, and a cancelled dialog yields
            // null.
            var confirmed = dialog.ShowDialog() ?? false;

            var result = confirmed ? dialog.FolderName : null;
            return Task.FromResult(result);
        }
    }
}
