/*
 * Code-behind for a window that only loads its XAML markup and adds no behaviour.
 */
using System.Windows;

namespace DraneLix.Windows;

public partial class ErrorWindow : Window
{
    public ErrorWindow()
    {
        InitializeComponent();
    }
}
