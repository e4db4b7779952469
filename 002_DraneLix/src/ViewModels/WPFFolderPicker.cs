/*
 * Lets the user pick a folder with WPF's OpenFolderDialog, shown modally on the calling thread;
 * the returned task is already complete and holds the chosen path, or null when the dialog is not
 * confirmed.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DraneLix.Services;

namespace DraneLix.ViewModels
{
    public sealed class WPFFolderPicker : IFolderPicker
    {
        // Возвращает путь к выбранной папке или null
        public Task<string?> PickFolderAsync(string? initialPath = null, CancellationToken ct = default)
        {
            var dlg = new OpenFolderDialog();
            dlg.InitialDirectory = initialPath ?? string.Empty;
            dlg.Title = "Выберите папку с клиентом игры";
            var result = dlg.ShowDialog();
            return Task.FromResult(result == true ? dlg.FolderName : null);
        }
    }
}
