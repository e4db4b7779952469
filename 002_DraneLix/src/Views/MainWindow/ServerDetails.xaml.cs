/*
 * Server details view whose DataContext is the ServerDetailsViewModel resolved from the
 * application's service container.
 */
using DraneLix.ViewModels.MainWindow;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow
{
    public partial class ServerDetails : UserControl
    {
        public ServerDetails()
        {
            InitializeComponent();
            DataContext = App.HostApp.Services.GetRequiredService<ServerDetailsViewModel>();
        }
    }
}
