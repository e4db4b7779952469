/*
 * Filter panel whose bindings resolve against a FiltersViewModel taken from the application's
 * service container once the XAML is initialized.
 */
using DraneLix.ViewModels.MainWindow;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow
{
    public partial class FiltersView : UserControl
    {
        public FiltersView()
        {
            InitializeComponent();

            var vm = App.HostApp.Services.GetRequiredService<FiltersViewModel>();
            DataContext = vm;
        }
    }
}
