/*
 * Code-behind for the server list grid. It takes its view model from the app's service container,
 * keeps the columns' sort arrows in step with the view model's sort property and direction, and
 * sends header clicks to the view model's sort command. Mouse presses are handled before the
 * DataGrid sees them: a ping-refresh button keeps the current selection, a click on a cell of the
 * selected row clears it, and links open through ExternalLink with confirmation. The three fields
 * coordinate the ping case between the mouse handler, a queued restore and the selection handler.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DraneLix.Utils;
using DraneLix.ViewModels.MainWindow;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Views.MainWindow;

public partial class ServersGrid : UserControl
{
    private readonly ServersGridViewModel _vm;
    /// <summary>
    /// Row that was selected just before the ping button press, put back once the press has been
    /// processed.
    /// </summary>
    private object? _selectionBeforePingRefreshClick;
    /// <summary>
    /// Set from the ping press until the queued restore runs; the selection handler ignores changes
    /// in the meantime.
    /// </summary>
    private bool _restoreSelectionAfterPingRefreshClick;
    /// <summary>
    /// True while the restore itself sets SelectedItem, so that change is not treated as a user
    /// selection.
    /// </summary>
    private bool _isRestoringSelection;
    
    public ServersGrid()
    {
        InitializeComponent();
        _vm = App.HostApp.Services.GetRequiredService<ServersGridViewModel>();
        DataContext = _vm;
        
        Loaded += (_, _) =>
        {
            UpdateSortIndicators();
        };

        // The arrows follow the view model whether sorting started here or elsewhere.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ServersGridViewModel.CurrentSortProperty) ||
                e.PropertyName == nameof(ServersGridViewModel.IsSortAscending))
            {
                UpdateSortIndicators();
            }
        };
    }

    private void ServersDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoreSelectionAfterPingRefreshClick || _isRestoringSelection)
        {
            return;
        }

        if (ServersDataGrid.SelectedItem == null)
        {
            return;
        }

        // Brings a newly chosen row into view; this is skipped while the ping logic is steering
        // the selection.
        ServersDataGrid.ScrollIntoView(ServersDataGrid.SelectedItem);
    }

    /// <summary>
    /// Preview runs before the DataGrid reacts to the press, so the selection can be recorded or
    /// cleared first.
    /// </summary>
    private void ServersDataGrid_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!(e.OriginalSource is DependencyObject originalSource))
        {
            return;
        }

        var pingButton = FindAncestor<ButtonBase>(originalSource);
        if (pingButton != null)
        {
            // Reference comparison with the view model's command, so only the ping button takes
            // this path; other buttons just return.
            if (pingButton.Command == _vm.RefreshPingCommand)
            {
                _selectionBeforePingRefreshClick = ServersDataGrid.SelectedItem;
                _restoreSelectionAfterPingRefreshClick = true;

                // Queued rather than run now, so the restore comes after the DataGrid has handled
                // the press and perhaps selected the button's row; Send is the highest dispatcher
                // priority.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_restoreSelectionAfterPingRefreshClick || _isRestoringSelection)
                    {
                        return;
                    }

                    _isRestoringSelection = true;
                    try
                    {
                        ServersDataGrid.SelectedItem = _selectionBeforePingRefreshClick;
                    }
                    finally
                    {
                        // Flags are reset in finally, so a throwing setter cannot leave later
                        // selection changes ignored.
                        _isRestoringSelection = false;
                        _restoreSelectionAfterPingRefreshClick = false;
                        _selectionBeforePingRefreshClick = null;
                    }
                }), System.Windows.Threading.DispatcherPriority.Send);
                return;
            }

            return;
        }

        // Не сбрасываем выбор, если клик по ссылке (в колонке «Ссылки»).
        var hyperlink = FindAncestor<Hyperlink>(originalSource);
        if (hyperlink != null)
        {
            return;
        }

        // Клик по уже выбранной строке снимает выбор.
        var clickedRow = FindAncestor<DataGridRow>(originalSource);
        if (clickedRow == null || !clickedRow.IsSelected)
        {
            return;
        }

        // Ячейка может включать padding/невидимые зоны; для корректного поведения считаем любой клик по ячейке строки.
        var clickedCell = FindAncestor<DataGridCell>(originalSource);
        if (clickedCell == null)
        {
            return;
        }

        ServersDataGrid.SelectedItem = null;
        // Handled stops the DataGrid from selecting the row again right after it is cleared.
        e.Handled = true;
    }

    private void OnHeaderClick(object sender, RoutedEventArgs e)
    {
        if (sender is DataGridColumnHeader header)
        {
            // sender — DataGridColumnHeader, получаем SortMemberPath из DataGridColumn
            string? prop = header.Column?.SortMemberPath;
            // Columns without a SortMemberPath cannot be sorted from their header.
            if (prop != null)
            {
                if (DataContext is ServersGridViewModel vm)
                {
                    vm.GridSortCommand.Execute(prop);
                }
            }
        }
    }

    private void UpdateSortIndicators()
    {
        // PropertyChanged may come from another thread; Invoke reruns this method on the UI thread
        // and waits for it.
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(UpdateSortIndicators);
            return;
        }

        if (ServersDataGrid?.Columns == null)
        {
            return;
        }
        if (DataContext is not ServersGridViewModel vm)
        {
            return;
        }
        // сбрасываем все
        foreach (var col in ServersDataGrid.Columns)
        {
            col.SortDirection = null;
        }
        // Ordinal match against the view model's property; if no column matches, every arrow stays
        // cleared.
        var current = ServersDataGrid.Columns.FirstOrDefault(c => string.Equals(c.SortMemberPath, vm.CurrentSortProperty, System.StringComparison.Ordinal));
        if (current != null)
        {
            current.SortDirection = vm.IsSortAscending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
        }
    }

    /// <summary>
    /// Walks up from the clicked element to the first T. A Hyperlink or Run is not a Visual, so its
    /// parent comes from the logical tree.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T found)
                return found;
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private void LinksHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Shows the confirmation dialog first, for any scheme; the result is not used.
            DraneLix.utils.ExternalLink.TryOpen(e.Uri, Window.GetWindow(this), confirmBeforeOpen: true);
        }
        finally
        {
            // Setting Handled in finally keeps the Hyperlink from navigating on its own, whether
            // or not opening succeeded.
            e.Handled = true;
        }
    }
}
