using DraneLix.DTO;
using DraneLix.ViewModels.ModManager;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DraneLix.Views.ModManager
{
    public partial class ModsGridView : UserControl
    {
        /// <summary>
        /// Never reset, so the grid load starts at most once per view instance.
        /// </summary>
        private bool _loadStarted;

        public ModsGridView()
        {
            this.InitializeComponent();

            var vm = App.HostApp.Services.GetRequiredService<ModsGridViewModel>();
            this.DataContext = vm;

            // Load the mods grid only when visible.
            this.IsVisibleChanged += async (_, __) =>
            {
                if (_loadStarted)
                    return;

                if (!this.IsVisible)
                    return;

                // Set before the await so a visibility change during loading starts no second
                // load; a failed load is not retried.
                _loadStarted = true;
                try
                {
                    await vm.VisibilityChanged(true);
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Clicking plain row content toggles that row's details. The event is marked handled only
        /// when the command runs, so other clicks keep their default behaviour.
        /// </summary>
        private void ModsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid)
                return;

            if (e.OriginalSource is not DependencyObject dep)
                return;

            // If the click originated in a button/checkbox/scrollbar/textbox, don't steal it.
            if (FindVisualParent<ButtonBase>(dep) != null) return;
            if (FindVisualParent<ScrollBar>(dep) != null) return;
            if (FindVisualParent<TextBoxBase>(dep) != null) return;           // TextBox/RichTextBox/etc
            if (FindVisualParent<System.Windows.Controls.Image>(dep) != null) return; // clicking thumbnail shouldn't toggle

            var row = FindVisualParent<DataGridRow>(dep);
            if (row == null)
                return;

            if (row.DataContext is not WorkshopItem item)
                return;

            // The grid's own DataContext is checked, not the constructor's instance, so a replaced
            // DataContext is honoured.
            if (grid.DataContext is not ModsGridViewModel vm)
                return;

            if (vm.ToggleModDetailsCommand.CanExecute(item))
            {
                vm.ToggleModDetailsCommand.Execute(item);
                e.Handled = true; // prevent focus/edit stealing selection
            }
        }

        /// <summary>
        /// The nearest element of type T at or above child. Text elements such as a Run are no
        /// Visual, so their parent is taken from the logical tree.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child is not null and not T)
                child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            return child as T;
        }
    }
}
