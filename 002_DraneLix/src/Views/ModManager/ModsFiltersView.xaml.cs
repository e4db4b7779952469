/*
 * Mod filter panel bound to a ModsFiltersViewModel resolved from the service container; resolving
 * throws if that type is unregistered.
 */
using DraneLix.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace DraneLix.Views.ModManager
{
    public partial class ModsFiltersView : UserControl
    {
        public ModsFiltersView()
        {
            InitializeComponent();
            var vm = App.HostApp.Services.GetRequiredService<ModsFiltersViewModel>();
            DataContext = vm;
        }
    }
}
