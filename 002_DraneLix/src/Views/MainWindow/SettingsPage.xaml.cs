/*
 * Settings view whose view model loads once, the first time the page becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using DraneLix.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Views.MainWindow;

public partial class SettingsPage : UserControl
{
    private bool _loadStarted;

    public SettingsPage()
    {
        InitializeComponent();
        var vm = App.HostApp.Services.GetRequiredService<SettingsViewModel>();
        DataContext = vm;

        IsVisibleChanged += async (_, _) =>
        {
            if (_loadStarted) return;
            if (!IsVisible) return; // грузим только когда контрол действительно появился в UI
            _loadStarted = true;
            // Load errors are swallowed, and _loadStarted stays true, so no retry follows.
            try { await vm.Load(); } catch { }
        };
    }
}
