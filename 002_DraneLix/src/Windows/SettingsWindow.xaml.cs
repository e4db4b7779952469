/*
 * Borderless settings window backed by the SettingsViewModel from the service container. The view
 * model's Load runs on each Loaded event, and its CloseRequested event closes the window. Handlers
 * below drag, minimize, toggle maximize and close it.
 */
using DraneLix.Utils;
using DraneLix.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DraneLix.Windows
{
    public partial class SettingsWindow : Window
    {
        private readonly SettingsViewModel _vm;

        public SettingsWindow()
        {
            InitializeComponent();
            WindowMaximizeToWorkArea.Enable(this);
            _vm = App.HostApp.Services.GetRequiredService<SettingsViewModel>();
            _vm.CloseRequested += (_, __) => Close();
            DataContext = _vm;

            Loaded += (_, __) => _vm.Load();
        }

        // Window chrome (DragMove requires Window, so lives here)
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button can start a drag, because DragMove needs the left button held
            // down.
            if (e.ChangedButton == MouseButton.Left)
            {
                try { DragMove(); } catch { /* ignore if window not ready to drag */ }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Closes without setting DialogResult, so a ShowDialog caller gets false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) =>
            Close();
    }
}
