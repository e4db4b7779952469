/*
 * Progress panel bound to a ProgressPanelViewModel resolved from the service container; resolving
 * throws if that type is unregistered.
 */
using DraneLix.ViewModels.ModManager;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace DraneLix.Views.ModManager
{
    public partial class ProgressPanelView : UserControl
    {
        public ProgressPanelView()
        {
            InitializeComponent();
            var vm = App.HostApp.Services.GetRequiredService<ProgressPanelViewModel>();
            DataContext = vm;
        }
    }
}
