/*
 * Shows a modal folder picker and returns the chosen path, or null when the user cancels. If
 * UseOldSystemDialog is set, a WinForms FolderBrowserDialog is used; otherwise the WPF
 * OpenFolderDialog is used. The dialog runs synchronously, so the returned task is already
 * complete and the token is not consulted.
 */
using Microsoft.Win32;
using System.Threading.Tasks;
using DraneLix.Services.stores;

namespace DraneLix.Services
{
    public sealed class WPFFolderPicker(SettingsStore settingsStore) : IFolderPicker
    {
        public Task<string?> PickFolderAsync(string? initialPath = null, CancellationToken ct = default)
        {
            // The older system dialog (a folder tree) when the setting asks for it.
            if (settingsStore.Settings?.UseOldSystemDialog == true)
            {
                // AutoUpgradeEnabled=false keeps the classic tree-style dialog. The using
                // statement disposes the dialog once the path has been read.
                using var oldDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    SelectedPath = initialPath ?? string.Empty,
                    Description = LocalizationManager.GetString("FolderPicker_SelectGameClientFolder_Title"),
                    AutoUpgradeEnabled = false,
                };
                var picked = oldDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                return Task.FromResult(picked ? oldDialog.SelectedPath : null);
            }

            var dialog = new OpenFolderDialog
            {
                InitialDirectory = initialPath ?? string.Empty,
                Title = LocalizationManager.GetString("FolderPicker_SelectGameClientFolder_Title"),
            };
            // ShowDialog returns bool?, and null is treated as a cancel.
            var confirmed = dialog.ShowDialog() ?? false;

            var result = confirmed ? dialog.FolderName : null;
            return Task.FromResult(result);
        }
    }
}
