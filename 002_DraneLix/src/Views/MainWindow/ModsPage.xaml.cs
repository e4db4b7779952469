using DraneLix.DTO;
using DraneLix.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace DraneLix.Views.MainWindow
{
    public partial class ModsPage : UserControl
    {
        /// <summary>
        /// No DataContext is set here, so bindings use the inherited one.
        /// </summary>
        public ModsPage()
        {
            InitializeComponent();
        }
    }
}
