/*
 * Holds workshop items in an observable collection whose adds and removes raise change
 * notifications.
 */
using System.Collections.ObjectModel;
using DraneLix.DTO;

namespace DraneLix.Services
{
    public class ModStore
    {
        public ObservableCollection<WorkshopItem> WorkshopItems { get; set; } = new ObservableCollection<WorkshopItem>();
    }
}
