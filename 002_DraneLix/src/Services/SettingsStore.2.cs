/*
 * Holds the current Settings as an observable property, assigned by SettingsLoader at startup.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.Services
{
    public partial class SettingsStore : ObservableObject
    {
        [ObservableProperty]
        private DraneLix.DTO.Settings settings;
    }
}
