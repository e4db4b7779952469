/*
 * Observable holder of the mods filter. The generated Filter property notifies only when the
 * object is replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.DTO;

namespace DraneLix.Services.stores
{
    public partial class ModsFilterStore : ObservableObject
    {
        [ObservableProperty]
        private ModsFilter _filter = new ModsFilter();
    }
}
