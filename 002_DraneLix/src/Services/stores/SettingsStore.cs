/*
 * Holds the loaded Settings as an observable property; it is null until assigned, which readers
 * check for.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.DTO;

namespace DraneLix.Services.stores;

public partial class SettingsStore : ObservableObject {
    [ObservableProperty] private Settings settings;
}
