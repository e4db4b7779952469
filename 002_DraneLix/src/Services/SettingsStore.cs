/*
 * Holds the current Settings object and notifies listeners when it is replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.DTO;

namespace DraneLix.Services;

public partial class SettingsStore : ObservableObject
{
    [ObservableProperty] private Settings settings;
}
