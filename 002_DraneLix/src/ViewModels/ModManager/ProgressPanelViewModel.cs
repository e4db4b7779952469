using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;

namespace DraneLix.ViewModels.ModManager;

/// <summary>
/// The data context of the mods progress panel: the loading state, status text and last error
/// that the mods manager sends.
/// </summary>
public partial class ProgressPanelViewModel : ObservableObject
{
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _errorText = string.Empty;

    public ProgressPanelViewModel(IMessenger messenger)
    {
        messenger.Register<ModsLoadingStateChangedMessage>(this, (_, m) => IsLoading = m.IsLoading);
        messenger.Register<ModsStatusUpdatedMessage>(this, (_, m) => StatusText = m.Text);
        messenger.Register<ModsOperationErrorMessage>(this, (_, m) => ErrorText = m.ErrorText);
    }
}
