/*
 * A shared observable holder for the current server Filter. The generated CurrentFilter property
 * notifies only when the whole object is replaced.
 */
using DraneLix.DTO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.Services.stores
{
    public partial class FilterStore: ObservableObject
    {
        [ObservableProperty]
        private DraneLix.DTO.Filter _currentFilter = new DraneLix.DTO.Filter();
    }
    
}
