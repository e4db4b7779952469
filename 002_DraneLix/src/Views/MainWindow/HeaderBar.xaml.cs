/*
 * Header bar view bound to the HeaderBarViewModel resolved from the app's service container;
 * resolving throws if it is unregistered.
 */
using DraneLix.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow
{
    public partial class HeaderBar : UserControl
    {
        public HeaderBar()
        {
            InitializeComponent();
            this.DataContext = App.HostApp.Services.GetRequiredService<HeaderBarViewModel>();
        }
    }
}
