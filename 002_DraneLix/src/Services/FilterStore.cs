/*
 * Exposes the current Filter as an observable property, raising change notifications whenever it
 * is replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.DTO;

namespace DraneLix.Services
{
    public partial class FilterStore : ObservableObject
    {
        [ObservableProperty]
        private Filter _currentFilter = new Filter();
    }
}
