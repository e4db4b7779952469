/*
 * Mod toolbar view bound to a ModsToolbarViewModel resolved from the application's service
 * container after its XAML is initialized.
 */
using DraneLix.ViewModels.ModManager;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace DraneLix.Views.ModManager
{
    public partial class ModsToolbarView : UserControl
    {
        public ModsToolbarView()
        {
            InitializeComponent();
            var vm = App.HostApp.Services.GetRequiredService<ModsToolbarViewModel>();
            DataContext = vm;
        }
    }
}
