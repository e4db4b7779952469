using DraneLix.DTO;
using DraneLix.ViewModels.ModManager;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow
{
    public partial class ModsPage : UserControl
    {
        /// <summary>
        /// No DataContext is set here, so bindings use the inherited one. While the page is shown,
        /// the mod manager polls the subscriptions' status; hiding the page stops the poll.
        /// </summary>
        public ModsPage()
        {
            InitializeComponent();

            var modManager = App.HostApp.Services.GetRequiredService<ModManagerViewModel>();
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                    modManager.LoadCommand.Execute(null);
                else
                    modManager.Dispose();
            };
        }
    }
}
