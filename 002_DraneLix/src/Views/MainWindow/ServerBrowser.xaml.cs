/*
 * Server list view bound to a ServerBrowserViewModel taken from the service container.
 */
using DraneLix.ViewModels.MainWindow;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow
{
    public partial class ServerBrowser : UserControl
    {
        public ServerBrowser()
        {
            InitializeComponent();
            var vm = App.HostApp.Services.GetRequiredService<ServerBrowserViewModel>();
            DataContext = vm;
            // Load runs on every Loaded event, which fires again each time the control is re-added
            // to a window.
            Loaded += (_, __) => vm.Load();
        }
    }
}
