/*
 * Window backed by a LanguageSelectViewModel taken from the application host. GetRequiredService
 * throws if the host has not registered that view model. The view model is loaded once the window
 * has loaded, and the window closes itself whenever the view model raises CloseRequested.
 */
using DraneLix.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Hosting;

namespace DraneLix.Windows;

public partial class LanguageSelectWindow : Window
{
    public LanguageSelectViewModel ViewModel { get; }

    public LanguageSelectWindow()
    {
        InitializeComponent();
        var vm = App.HostApp.Services.GetRequiredService<LanguageSelectViewModel>();
        ViewModel = vm;
        DataContext = vm;

        Loaded += (_, _) => vm.Load();
        vm.CloseRequested += (_, _) => Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
