using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.ViewModels.ModManager;

/// <summary>
/// The data context of the mods progress panel; the panel binds nothing yet.
/// </summary>
public partial class ProgressPanelViewModel : ObservableObject
{
}
